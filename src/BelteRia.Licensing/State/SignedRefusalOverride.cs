namespace BelteRia.Licensing.State;

/// <summary>
/// An operator-applied claim override read from the signed refusal
/// grant. The reason is retained verbatim so the CLI can display
/// it on the <c>remote license status</c> terminal.
/// </summary>
public sealed record SignedRefusalOverride(
    LicenseOverrideKind Kind,
    string? RawReason);
