using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// Ed25519 signature verification with BouncyCastle.Cryptography.
/// <para>
/// There is deliberately no signing here at all.
/// </para>
/// </summary>
public static class Ed25519Verification
{
    public const int SignatureLength = 64;

    /// <summary>
    /// Verifies a detached Ed25519 signature.
    /// <para>
    /// False for a malformed key or signature length as well as for a bad
    /// signature.
    /// </para>
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature, ReadOnlySpan<byte> publicKey)
    {
        // Wrong lengths return false before BouncyCastle is touched, so callers see a single false
        // for every kind of refusal.
        if (signature.Length != SignatureLength || publicKey.Length != LicensingEnvironment.PublicKeyLength)
            return false;

        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));

            // An empty message is valid; the update is only skipped, and the signature is still
            // checked over zero bytes.
            if (!message.IsEmpty)
                verifier.BlockUpdate(message);

            return verifier.VerifySignature(signature.ToArray());
        }
        catch (ArgumentException)
        {
            // BouncyCastle throws for points that fail to decompress.
            return false;
        }
    }
}
