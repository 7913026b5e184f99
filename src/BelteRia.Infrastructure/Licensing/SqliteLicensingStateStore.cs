/*
 * Maps the node's licensing state to a single row with Id 1 plus a separate table of revoked key
 * IDs, and back again. LoadAsync returns LicensingState.Initial when that row is missing;
 * otherwise it rebuilds the manifest, clock and renewal sub-states from the row's columns and the
 * revoked key set. SaveAsync inserts or updates the row, copies every field onto it, stages the
 * changes needed to make the revoked key table match the state's set, and commits both in a single
 * SaveChanges call. Unsigned counters are stored as signed longs and cast back when loaded.
 */
using BelteRia.Infrastructure.Licensing;
using BelteRia.Infrastructure.Persistence;
using BelteRia.Licensing.Persistence;
using BelteRia.Licensing.Protocol;
using BelteRia.Licensing.State;
using BelteRia.Licensing.Time;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BelteRia.Infrastructure.Licensing;

/// <summary>
/// Persists the node's licensing state in the configured database so a restart resumes
/// the last saved state instead of starting unknown.
/// </summary>
public sealed class SqliteLicensingStateStore : ILicensingStateStore
{
    private readonly IDbContextFactory<BelteRiaDbContext> contextFactory;
    /// <summary>
    /// Supplies the UpdatedAtUtc stamp written on each save.
    /// </summary>
    private readonly TimeProvider time;
    private readonly ILogger<SqliteLicensingStateStore> logger;

    /// <summary>Creates the SQLite licensing state store.</summary>
    public SqliteLicensingStateStore(
        IDbContextFactory<BelteRiaDbContext> contextFactory,
        TimeProvider time,
        ILogger<SqliteLicensingStateStore> logger)
    {
        this.contextFactory = contextFactory;
        this.time = time;
        this.logger = logger;
    }

    /// <inheritdoc />
    public async Task<LicensingState> LoadAsync(CancellationToken cancellationToken = default)
    {
        await using BelteRiaDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Only the row with Id 1 is read, so the state is kept as a singleton row.
        LicensingStateRecord? record = await context.LicensingState
            .AsNoTracking()
            .FirstOrDefaultAsync(entity => entity.Id == 1, cancellationToken)
            .ConfigureAwait(false);
        if (record is null)
        {
            // With no state row, the revoked key table is not read either, even if it has rows.
            return LicensingState.Initial;
        }

        // Revoked keys come from their own table, and the ordinal set keeps IDs that differ only
        // in case distinct.
        List<string> revokedKeyIds = await context.LicensingRevokedKeys
            .AsNoTracking()
            .Select(entity => entity.KeyId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // In the default unchecked context the cast reinterprets the stored bits, so a ulong saved
        // through the long cast in SaveAsync comes back unchanged; for example ulong.MaxValue is
        // stored as -1 and reads back as ulong.MaxValue.
        var manifest = new KeyManifestState(
            (ulong)record.ManifestHighestAcceptedEpoch,
            record.ManifestPayloadBase64Url,
            new HashSet<string>(revokedKeyIds, StringComparer.Ordinal));
        var clock = new AuthenticatedTimeState(
            record.HighestAuthenticatedServerTimeUtc,
            record.HighestEffectiveTimeUtc);
        var renewal = new RenewalScheduleState(
            record.RenewalConsecutiveTransientFailures,
            record.RenewalNotBeforeUtc);

        return new LicensingState(
            manifest,
            record.LeasePayloadBase64Url,
            record.LeaseSigningKeyId,
            clock,
            renewal,
            record.IsDeactivated,
            (ulong)record.ReportedCounter,
            ReadStickyRefusal(record));
    }

    /// <summary>
    /// Returns null unless both columns are set and the kind parses as a LicenseOverrideKind; the
    /// parse is case-sensitive, so an unrecognised kind string drops the refusal.
    /// </summary>
    private static SignedRefusalOverride? ReadStickyRefusal(LicensingStateRecord record)
    {
        string? kind = record.StickyRefusalKind;
        string? rawReason = record.StickyRefusalRawReason;
        if (kind is null || rawReason is null
            || !Enum.TryParse(kind, out LicenseOverrideKind parsed))
        {
            return null;
        }
        return new SignedRefusalOverride(parsed, rawReason);
    }

    /// <inheritdoc />
    public async Task SaveAsync(LicensingState state, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        await using BelteRiaDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // The query is tracked, so assignments to the loaded record below are picked up by
        // SaveChanges.
        LicensingStateRecord? existing = await context.LicensingState
            .FirstOrDefaultAsync(entity => entity.Id == 1, cancellationToken)
            .ConfigureAwait(false);
        // A new record is added to the context before its fields are filled; tracking still
        // captures the later assignments.
        LicensingStateRecord record = existing ?? new LicensingStateRecord();
        if (existing is null)
        {
            context.LicensingState.Add(record);
        }

        record.ManifestPayloadBase64Url = state.Manifest.AcceptedPayloadBase64Url;
        record.ManifestHighestAcceptedEpoch = (long)state.Manifest.HighestAcceptedEpoch;
        record.LeasePayloadBase64Url = state.LeasePayloadBase64Url;
        record.LeaseSigningKeyId = state.LeaseSigningKeyId;
        record.HighestAuthenticatedServerTimeUtc = state.Clock.HighestServerTime;
        record.HighestEffectiveTimeUtc = state.Clock.HighestEffectiveTime;
        record.RenewalConsecutiveTransientFailures = state.Renewal.ConsecutiveTransientFailures;
        record.RenewalNotBeforeUtc = state.Renewal.NotBefore;
        record.IsDeactivated = state.IsDeactivated;
        record.ReportedCounter = (long)state.ReportedCounter;
        // A null StickyRefusal clears both columns; the kind is stored by enum name so that
        // ReadStickyRefusal can parse it back.
        record.StickyRefusalKind = state.StickyRefusal?.Kind.ToString();
        record.StickyRefusalRawReason = state.StickyRefusal?.RawReason;
        record.UpdatedAtUtc = time.GetUtcNow();

        // The revoked key changes are only staged here, so they commit in the same SaveChanges as
        // the state row.
        await SyncRevokedKeysAsync(context, state.Manifest.KeyIdsObservedRevoked, cancellationToken)
            .ConfigureAwait(false);

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Logged only after the commit succeeds; an exception from SaveChanges skips it.
        logger.LogInformation(
            "Licensing state persisted: manifest epoch={Epoch}, lease present={HasLease}, deactivated={Deactivated}, renewal failures={Failures}.",
            state.Manifest.HighestAcceptedEpoch,
            state.LeasePayloadBase64Url is not null,
            state.IsDeactivated,
            state.Renewal.ConsecutiveTransientFailures);
    }

    /// <summary>
    /// Diffs the table against the desired set instead of replacing it: rows not in the set are
    /// removed, missing IDs are added, and shared IDs are left alone. For example, a table holding
    /// {a, b} with desired {b, c} removes a and adds c.
    /// </summary>
    private static async Task SyncRevokedKeysAsync(
        BelteRiaDbContext context,
        IReadOnlySet<string> desired,
        CancellationToken cancellationToken)
    {
        List<LicensingRevokedKeyRecord> existing = await context.LicensingRevokedKeys
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // The ordinal set matches the comparer used on load; the removal check relies on the
        // desired set's own comparer.
        var existingIds = existing.Select(entity => entity.KeyId).ToHashSet(StringComparer.Ordinal);

        foreach (LicensingRevokedKeyRecord entity in existing.Where(entity => !desired.Contains(entity.KeyId)))
        {
            context.LicensingRevokedKeys.Remove(entity);
        }
        foreach (string keyId in desired.Where(keyId => !existingIds.Contains(keyId)))
        {
            context.LicensingRevokedKeys.Add(new LicensingRevokedKeyRecord { KeyId = keyId });
        }
    }
}
