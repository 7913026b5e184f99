namespace BelteRia.Licensing.Protocol;

/// <summary>
/// Context needed to accept a signed activation lease.
/// </summary>
public sealed record LeaseAcceptanceContext(
    LicensingEnvironment Environment,
    ManagerKeyManifest Manifest,
    string InstallationId,
    string ExpectedNonce,
    SemanticVersion ProductVersion,
    ulong HighestAcceptedRevocationEpoch,
    DateTimeOffset Now);
