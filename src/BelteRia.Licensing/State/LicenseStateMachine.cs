using BelteRia.Licensing.Protocol;
using BelteRia.Licensing.Time;

namespace BelteRia.Licensing.State;

/// <summary>
/// Pure evaluation of the effective license state. Remote overrides dominate every other input,
/// including a lease that still looks healthy.
/// </summary>
public static class LicenseStateMachine
{
    /// <summary>Evaluate the current state from the cached lease, the effective time, a signed override, and the tombstone flag.</summary>
    public static LicenseStatus Evaluate(
        ManagerLease? lease,
        EffectiveTime effectiveTime,
        SignedRefusalOverride? refusal,
        bool isDeactivated)
    {
        var raw = refusal?.RawReason;
        var allocated = lease?.AllocatedConcurrentUsers;
        // Local deactivation and a deactivation override are checked before any other override so
        // deactivation always wins.
        if (isDeactivated || refusal?.Kind == LicenseOverrideKind.Deactivated)
        {
            return Blocked(LicenseState.Deactivated, raw, effectiveTime, allocated);
        }

        switch (refusal?.Kind)
        {
            case LicenseOverrideKind.Revoked:
                return Blocked(LicenseState.Revoked, raw, effectiveTime, allocated);
            case LicenseOverrideKind.Suspended:
                return Blocked(LicenseState.Suspended, raw, effectiveTime, allocated);
            case LicenseOverrideKind.UpdateRequired:
                return Blocked(LicenseState.UpdateRequired, raw, effectiveTime, allocated);
            case LicenseOverrideKind.Expired:
                return Blocked(LicenseState.Expired, raw, effectiveTime, allocated);
        }

        // Without a lease the allocation is reported as null even if a refusal carried one; a
        // recognised refusal has already returned above.
        if (lease is null)
        {
            return Blocked(LicenseState.NotActivated, raw, effectiveTime, null);
        }

        var deadlineState = DeadlineStateOf(lease, effectiveTime);

        // Active and Degraded admit new sessions; an unrecognised override only carries its raw
        // reason along; terminal kinds already returned above.
        var admits = deadlineState is LicenseState.Active or LicenseState.Degraded;
        return new LicenseStatus(deadlineState, admits, raw, effectiveTime.Instant, effectiveTime.Continuity, allocated);
    }

    private static LicenseState DeadlineStateOf(ManagerLease lease, EffectiveTime effectiveTime)
    {
        // Expiry is inclusive at ExpiresAt and checked before grace, so an expired lease is never
        // reported as merely Degraded.
        if (effectiveTime.Instant >= lease.ExpiresAt)
        {
            return LicenseState.Expired;
        }

        // Past the offline grace deadline the lease still works but is flagged Degraded until
        // renewal succeeds.
        if (effectiveTime.Instant > lease.OfflineGraceNotAfter)
        {
            return LicenseState.Degraded;
        }

        // A backward wall clock jump without a server anchor downgrades an otherwise healthy
        // lease.
        return effectiveTime.Continuity == TimeContinuity.Broken ? LicenseState.Degraded : LicenseState.Active;
    }

    private static LicenseStatus Blocked(LicenseState state, string? reason, EffectiveTime effectiveTime, ulong? allocated)
        => new(state, false, reason, effectiveTime.Instant, effectiveTime.Continuity, allocated);
}
