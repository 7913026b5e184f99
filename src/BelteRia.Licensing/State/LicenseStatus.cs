using BelteRia.Licensing.Time;

namespace BelteRia.Licensing.State;

/// <summary>
/// A pure read of the persisted license state: what the host is allowed to do
/// and why, without network access. This is what the serve admission path and
/// the CLI calls share, so "is the host licensed right now" has exactly
/// one answer in the codebase.
/// </summary>
public sealed record LicenseStatus(
    LicenseState State,
    bool AdmitsNewSessions,
    string? ManagerReason,
    DateTimeOffset EffectiveTime,
    TimeContinuity Continuity,
    ulong? AllocatedConcurrentUsers);
