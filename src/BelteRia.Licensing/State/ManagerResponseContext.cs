using BelteRia.Licensing.Protocol;

namespace BelteRia.Licensing.State;

/// <summary>What a manager response is checked against: trust root, manifest, this request's nonce and the effective time.</summary>
public sealed record ManagerResponseContext(
    LicensingEnvironment Environment,
    ManagerKeyManifest Manifest,
    string ExpectedNonce,
    DateTimeOffset Now);
