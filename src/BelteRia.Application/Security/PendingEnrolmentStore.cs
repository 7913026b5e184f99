using System.Collections.Concurrent;
using System.Security.Cryptography;
using BelteRia.Domain.Security;

namespace BelteRia.Application.Security;

/// <summary>
/// Holds the one-time-password seeds offered by the portal QR code until the phone scans
/// them. The code is <b>not</b> the enrolment password — it is the proof
/// that this phone is the one whose screen the operator is looking at — so a lost or
/// shared phone cannot enrol itself by knowing a shared secret: it also has to be in
/// front of the portal at that moment.
/// </summary>
/// <remarks>
/// <para>
/// <b>In memory, not in the database.</b> A portal token exists only while a browser is open
/// on the pairing page, so its secret is an operational value, not durable configuration —
/// and a durable one would outlive both, which is how an abandoned enrolment lingers.
/// </para>
/// <para>
/// <b>No disk either.</b> A lost process takes the seed with it, which is correct: a pending
/// handset is something to be redone, and it has lost nothing but a link that was about to
/// be scanned.
/// </para>
/// Thread-safe for concurrent HTTP requests.
/// </remarks>
public sealed class PendingEnrolmentStore : IDisposable
{
    /// <summary>
    /// How long a QR code stays scannable; past it, "that expired" is a failure message, not
    /// a crash. Ten minutes: generous for opening a phone, short enough that
    /// an abandoned page does not leave a scannable code behind.
    /// </summary>
    public static TimeSpan Lifetime { get; } = TimeSpan.FromMinutes(10);

    private readonly TimeProvider time;
    /// <summary>
    /// Tokens match exactly, so a token differing only in case is a separate page.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> entries = new(StringComparer.Ordinal);

    public PendingEnrolmentStore(TimeProvider? timeProvider = null)
    {
        // Lets tests move the clock to check the ten-minute expiry without waiting.
        time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>How many pending codes exist — for tests and diagnostics.</summary>
    public int Count => entries.Count;

    /// <summary>
    /// Offers a new seed for <paramref name="portalToken"/>, replacing any seed already
    /// pending for it (refreshing the page issues a fresh code, and the old token must
    /// stop being usable).
    /// </summary>
    /// <remarks>
    /// Returns the seed rather than a code, so the same value can be rendered as the QR
    /// code's payload while the manual-entry fallback is built from it.
    /// </remarks>
    public byte[] Offer(string portalToken)
    {
        // Offer throws on a null or blank token, while Take and Forget treat an empty token as
        // absent and do nothing.
        ArgumentException.ThrowIfNullOrWhiteSpace(portalToken);

        var secret = TimeBasedOneTimePassword.NewSecret();
        Entry? superseded = null;

        // The factory that ran last is the one whose result was stored, so superseded ends as the
        // entry actually replaced, or null when the seed was added.
        entries.AddOrUpdate(
            portalToken,
            _ =>
            {
                superseded = null;
                return new Entry(secret, time.GetUtcNow());
            },
            (_, previous) =>
            {
                // Only noted here: a Take may remove this entry before the update lands, and its
                // seed is then the caller's.
                superseded = previous;
                // The replacement gets a fresh timestamp, so refreshing restarts the ten minutes.
                return new Entry(secret, time.GetUtcNow());
            }
        );

        // Zero the superseded seed once it is out of the store: a code the operator waited for
        // and refreshed away must not still be derivable if the heap leaks.
        if (superseded is not null)
        {
            CryptographicOperations.ZeroMemory(superseded.Secret);
        }

        // A copy, not the stored array — the caller renders this, and nothing here may
        // hand out a reference into the store that a later Forget would zero underneath it.
        return [.. secret];
    }

    /// <summary>
    /// Returns the seed offered for <paramref name="portalToken"/>, <b>consuming</b> it.
    /// </summary>
    /// <returns>The seed, or <c>null</c> — no code was offered for this page, its code has
    /// expired, or another phone has already scanned it.</returns>
    /// <remarks>
    /// Taking is deletion, not a read. The QR code is single-use by design: once a phone
    /// has scanned it, that exact seed must never verify a second handset — otherwise two
    /// phones could hold matching seeds for one account, which is enrolment this design
    /// exists to prevent.
    /// </remarks>
    public byte[]? Take(string portalToken)
    {
        // Removal happens before the expiry check, so even a failed late Take clears the entry,
        // and two concurrent scans can never both get it.
        if (string.IsNullOrEmpty(portalToken) || !entries.TryRemove(portalToken, out var entry))
        {
            return null;
        }

        // The bound is inclusive, so a code is already refused at exactly ten minutes; the entry
        // was removed above either way, so an expired code cannot be retried.
        if (time.GetUtcNow() - entry.OfferedAtUtc >= Lifetime)
        {
            CryptographicOperations.ZeroMemory(entry.Secret);
            return null;
        }

        // This is the stored array itself, not a copy. It has left the dictionary, so no Forget,
        // Sweep or Dispose can zero it, and the caller now owns it.
        return entry.Secret;
    }

    /// <summary>
    /// Discards any seed offered for <paramref name="portalToken"/> — the enrolment was
    /// cancelled or completed, and its code must stop being usable.
    /// </summary>
    public void Forget(string portalToken)
    {
        if (!string.IsNullOrEmpty(portalToken) && entries.TryRemove(portalToken, out var entry))
        {
            CryptographicOperations.ZeroMemory(entry.Secret);
        }
    }

    /// <summary>
    /// Drops every seed that has passed <see cref="Lifetime"/>.
    /// </summary>
    /// <remarks>
    /// Exists for the operator's closing a browser tab without cancelling: that page never
    /// consults the store again, so nothing short of elapsed time disposes of its code.
    /// Without this an abandoned page would linger in memory until the process restarted.
    /// </remarks>
    public int Sweep()
    {
        var now = time.GetUtcNow();
        var removed = 0;

        // Enumerating a ConcurrentDictionary while removing from it does not throw, but entries
        // added during the loop may or may not be seen; the next Sweep covers them.
        foreach (var pair in entries)
        {
            if (now - pair.Value.OfferedAtUtc < Lifetime)
            {
                continue;
            }

            // Another request may have taken, forgotten or offered this token again since
            // enumeration began; only the expired entry read here is removed, zeroed and counted.
            if (entries.TryRemove(pair))
            {
                CryptographicOperations.ZeroMemory(pair.Value.Secret);
                removed++;
            }
        }

        // The count covers only entries this call removed and zeroed, so it can be zero even when
        // expired codes were present.
        return removed;
    }

    /// <summary>Zeroizes every pending seed — called when the process stops.</summary>
    public void Dispose()
    {
        // Each removal goes through Forget so every seed is zeroed, not merely dropped.
        foreach (var token in entries.Keys)
        {
            Forget(token);
        }
    }

    private sealed record Entry(byte[] Secret, DateTimeOffset OfferedAtUtc);
}
