/*
 * Immutable record for one renewal cycle: whether a network call was attempted, the resulting
 * license status, and an optional diagnostic.
 */
namespace BelteRia.Licensing.State;

public sealed record RenewalCycleResult(
    bool AttemptedNetworkCall,
    LicenseStatus Status,
    string? Diagnostic);
