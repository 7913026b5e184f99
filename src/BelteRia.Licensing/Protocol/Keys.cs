using System;
using System.Collections.Generic;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// One manager signing key as it sits in the key manifest.
/// </summary>
/// <param name="KeyId">
/// The manager-assigned key identifier.
/// </param>
/// <param name="PublicKey">
/// The raw public key bytes.
/// </param>
/// <param name="NotBefore">
/// The start of the key's validity window.
/// </param>
/// <param name="NotAfter">
/// The end of the key's validity window; see <see cref="NotBefore"/>.
/// </param>
/// <param name="Status">
/// The signer's classification of the key.
/// </param>
public sealed record ManagerSigningKey(
    string KeyId,
    ReadOnlyMemory<byte> PublicKey,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    ManagerKeyStatus Status);

/// <summary>
/// The state a client retains about key manifests between validations.
/// </summary>
/// <param name="HighestAcceptedEpoch">
/// The highest manifest epoch this client has accepted.
/// </param>
/// <param name="AcceptedPayloadBase64Url">
/// The base64url value recorded for the accepted manifest payload, or
/// <see langword="null"/> when no manifest has been accepted.
/// </param>
/// <param name="KeyIdsObservedRevoked">
/// Every key id this client has seen carrying
/// <see cref="ManagerKeyStatus.Revoked"/>.
/// </param>
public sealed record KeyManifestState(
    ulong HighestAcceptedEpoch,
    string? AcceptedPayloadBase64Url,
    IReadOnlySet<string> KeyIdsObservedRevoked)
{
    /// <summary>
    /// The state of a client that has accepted no manifest and observed no
    /// revocation: epoch zero, no cached body, an empty revoked-key set.
    /// </summary>
    public static KeyManifestState None { get; } =
        new(0, null, new HashSet<string>(StringComparer.Ordinal));
}
