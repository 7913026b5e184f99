using System.Security.Cryptography;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// Installation id derivation:
/// <para>
///   installation_id = base32_lower( SHA256( installation_public_key_raw ) )[:26]
/// </para>
/// <para>
/// Lowercase RFC 4648 base32, no padding, first 26 characters — 130 bits of
/// the digest.
/// </para>
/// </summary>
public static class InstallationId
{
    /// <summary>Characters kept from the digest.</summary>
    public const int Length = 26;

    private const string Alphabet = "abcdefghijklmnopqrstuvwxyz234567";

    /// <summary>
    /// Derives the id from the 32 raw public key bytes — never from the
    /// textual form of the key.
    /// </summary>
    public static string Derive(ReadOnlySpan<byte> publicKey)
    {
        if (publicKey.Length != LicensingEnvironment.PublicKeyLength)
        {
            throw new ArgumentException(
                $"An installation id derives from the raw {LicensingEnvironment.PublicKeyLength}-byte " +
                $"Ed25519 public key, but {publicKey.Length} byte(s) were given. The contract is " +
                "explicit that the hash input is the raw key, never its textual form.",
                nameof(publicKey));
        }

        // SHA-256 always yields 32 bytes, which encode to 52 base32 characters, so the
        // 26-character slice is always in range.
        Span<byte> digest = stackalloc byte[32];
        SHA256.HashData(publicKey, digest);

        string encoded = Base32(digest);

        return encoded[..Length];
    }

    /// <summary>
    /// RFC 4648 base32 in lowercase, no padding.
    /// </summary>
    internal static string Base32(ReadOnlySpan<byte> input)
    {
        // The output length is rounded up to whole 5-bit groups: 32 bytes give (256 + 4) / 5 = 52
        // characters.
        var output = new char[((input.Length * 8) + 4) / 5];

        int outputIndex = 0;
        int buffer = 0;
        int bitsInBuffer = 0;

        foreach (byte b in input)
        {
            // Bits that were already emitted stay in the int and spill past bit 31 after a few
            // bytes, but the 5-bit mask reads only the low bits, so output is unaffected.
            buffer = (buffer << 8) | b;
            bitsInBuffer += 8;

            while (bitsInBuffer >= 5)
            {
                bitsInBuffer -= 5;
                output[outputIndex++] = Alphabet[(buffer >> bitsInBuffer) & 0b11111];
            }
        }

        // Leftover bits are padded with zeros on the right to form a final character; no '='
        // padding is added.
        if (bitsInBuffer > 0)
            output[outputIndex++] = Alphabet[(buffer << (5 - bitsInBuffer)) & 0b11111];

        return new string(output, 0, outputIndex);
    }
}
