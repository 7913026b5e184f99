/*
 * Keeps the persisted key manifest current by fetching it only when forced, when none is valid, or
 * when expiry is near. A fetched manifest must return 200 with a body and pass acceptance before
 * it replaces the stored one. Revoked key ids accumulate across manifests. A failure at any step
 * leaves state untouched and reports the existing manifest's epoch and expiry, if there is a valid
 * one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BelteRia.Licensing.Persistence;
using BelteRia.Licensing.Protocol;
using BelteRia.Licensing.Time;

namespace BelteRia.Licensing.State;

/// <summary>The key-manifest cycle (contract §3.1): establishes the anchored trust root and keeps it from going stale.</summary>
public sealed class LicensingManifestCycle
{
    public const string Path = "/v1/key-manifest";

    /// <summary>Refresh lead before <c>not_after</c> (contract §12).</summary>
    public static TimeSpan RefreshLead { get; } = TimeSpan.FromDays(7);

    private readonly IManagerHttpTransport transport;
    private readonly ILicensingStateStore store;
    private readonly LicensingEnvironment environment;
    private readonly LicensingClock clock;

    public LicensingManifestCycle(IManagerHttpTransport transport, ILicensingStateStore store, LicensingEnvironment environment, LicensingClock clock)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(clock);
        this.transport = transport;
        this.store = store;
        this.environment = environment;
        this.clock = clock;
    }

    /// <summary>
    /// Skips the network while the stored manifest is valid and outside the refresh lead. For
    /// example, with NotAfter on day 30 and a seven-day lead, calls before day 23 return without a
    /// fetch, and calls from day 23 onward fetch.
    /// </summary>
    public async Task<ManifestCycleResult> RunAsync(bool force, CancellationToken cancellationToken)
    {
        LicensingState state = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        EffectiveTime now = clock.Read();
        DateTimeOffset instant = now.Instant;

        // A stored manifest that fails validation is treated as missing, so the next call always
        // fetches.
        ManagerKeyManifest? current = ReadPersisted(state, instant);
        if (!force && current is not null && instant < current.NotAfter - RefreshLead)
            return new ManifestCycleResult(AttemptedNetworkCall: false, Accepted: false, current.KeysetEpoch, current.NotAfter, null);

        ManagerHttpResponse response;
        try
        {
            // The manifest request is a GET with no signed headers and an empty body.
            response = await transport.SendAsync(System.Net.Http.HttpMethod.Get, new Uri(environment.ManagerBaseUrl, Path), null, ReadOnlyMemory<byte>.Empty, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is System.Net.Http.HttpRequestException or TaskCanceledException or System.IO.IOException)
        {
            // Failures keep whatever manifest is already persisted and report AttemptedNetworkCall without
            // Accepted, so callers can tell an attempted but failed refresh from a skipped one.
            return Unchanged(current, "Transport failure fetching the key manifest: " + exception.Message);
        }

        // Any status other than 200 counts as a failure, and nothing is persisted.
        if (response.StatusCode != 200)
            return Unchanged(current, $"The manager answered {response.StatusCode} for the key manifest.");
        if (response.Body is not { } body)
            return Unchanged(current, "The manager answered 200 with no body for the key manifest.");

        // Acceptance is judged with the previously persisted manifest state, the environment and
        // the current instant.
        if (!ManagerKeyManifest.TryAccept(body, environment, state.Manifest, instant, out ManagerKeyManifest accepted, out string? diagnostic))
            return Unchanged(current, "The manager's key manifest was refused: " + diagnostic);

        // Ordinal union: a key id once seen as revoked stays recorded even if a later manifest
        // leaves it out, and ids that differ only in case count as distinct.
        var observedRevoked = new HashSet<string>(state.Manifest.KeyIdsObservedRevoked, StringComparer.Ordinal);
        observedRevoked.UnionWith(accepted.RevokedKeyIds);

        // Only the manifest portion of state is replaced; the lease, clock and renewal fields are
        // carried over unchanged.
        LicensingState updated = state with
        {
            Manifest = new KeyManifestState(accepted.KeysetEpoch, accepted.PayloadBase64Url, observedRevoked),
        };
        await store.SaveAsync(updated, cancellationToken).ConfigureAwait(false);

        return new ManifestCycleResult(AttemptedNetworkCall: true, Accepted: true, accepted.KeysetEpoch, accepted.NotAfter, null);
    }

    private ManagerKeyManifest? ReadPersisted(LicensingState state, DateTimeOffset now)
    {
        string? payload = state.Manifest.AcceptedPayloadBase64Url;
        if (payload is null) return null;
        // The validation diagnostic is discarded, so a stored manifest that fails validation is
        // indistinguishable from none.
        return ManagerKeyManifest.FromPersisted(payload, environment.Product, now, state.Manifest, out ManagerKeyManifest? manifest, out _) ? manifest : null;
    }

    /// <summary>
    /// AttemptedNetworkCall is always true here, and epoch and NotAfter are null when no valid
    /// manifest was stored.
    /// </summary>
    private static ManifestCycleResult Unchanged(ManagerKeyManifest? current, string diagnostic) =>
        new(AttemptedNetworkCall: true, Accepted: false, current?.KeysetEpoch, current?.NotAfter, diagnostic);
}
