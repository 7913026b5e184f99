using System.Collections.Concurrent;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Security;
using BelteRia.Domain.Sessions;

namespace BelteRia.Application.Sessions;

/// <summary>
/// Single-use credential tickets, in memory: a ticket carries the account and a copy of its
/// password from the portal to the session launch, and is gone once redeemed or expired.
/// </summary>
public sealed class SessionTicketStore : ISessionTicketStore, IDisposable
{
    private readonly TimeSpan lifetime;
    private readonly TimeProvider time;
    private readonly ConcurrentDictionary<string, Entry> entries = new(StringComparer.Ordinal);

    /// <param name="lifetime">How long a ticket stays redeemable after it is issued.</param>
    public SessionTicketStore(TimeSpan lifetime, TimeProvider? timeProvider = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(lifetime, TimeSpan.Zero);
        this.lifetime = lifetime;
        time = timeProvider ?? TimeProvider.System;
    }

    public int Count => entries.Count;

    public SessionTicket Issue(WindowsAccount account, ReadOnlySpan<char> password)
    {
        ArgumentNullException.ThrowIfNull(account);

        var ticket = new SessionTicket(RandomToken.New(), time.GetUtcNow() + lifetime);
        entries[ticket.Id] = new Entry(new RetainedCredential(account, password), ticket.ExpiresAtUtc);
        return ticket;
    }

    public RetainedCredential? Consume(string ticketId)
    {
        if (string.IsNullOrEmpty(ticketId) || !entries.TryRemove(ticketId, out var entry))
        {
            return null;
        }

        // Removed before the expiry check, so a late attempt still uses the ticket up.
        if (time.GetUtcNow() >= entry.ExpiresAtUtc)
        {
            entry.Credential.Dispose();
            return null;
        }

        return entry.Credential;
    }

    public int Sweep()
    {
        var now = time.GetUtcNow();
        var removed = 0;
        foreach (var pair in entries)
        {
            if (now >= pair.Value.ExpiresAtUtc && entries.TryRemove(pair.Key, out var entry))
            {
                entry.Credential.Dispose();
                removed++;
            }
        }

        return removed;
    }

    /// <summary>Zeroes every password still held — called when the process stops.</summary>
    public void Dispose()
    {
        foreach (var ticketId in entries.Keys)
        {
            if (entries.TryRemove(ticketId, out var entry))
            {
                entry.Credential.Dispose();
            }
        }
    }

    private sealed record Entry(RetainedCredential Credential, DateTimeOffset ExpiresAtUtc);
}
