/*
 * Immutable record with value equality that reports one activation attempt: success flag, license
 * status, and optional allocated concurrent-user count and diagnostic.
 */
namespace BelteRia.Licensing.State;

public sealed record ActivationCycleResult(
    bool Activated,
    LicenseStatus Status,
    ulong? AllocatedConcurrentUsers,
    string? Diagnostic);
