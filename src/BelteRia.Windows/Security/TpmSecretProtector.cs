using System.Buffers.Binary;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using BelteRia.Domain.Security;

namespace BelteRia.Windows.Security;

/// <summary>
/// Seals secrets to this machine's TPM: each value is encrypted with a fresh AES-256-GCM data key,
/// and that key is wrapped by an RSA key that lives in the TPM (the Microsoft Platform Crypto
/// Provider) and never leaves it. A value sealed here can be opened on this machine only.
/// </summary>
/// <remarks>
/// Stored form: the prefix, then base64 of the wrapped key's length (2 bytes, big-endian), the
/// wrapped key, the 12-byte nonce, the 16-byte tag and the ciphertext.
/// <para><see cref="Owns"/> only reads the prefix and runs anywhere; sealing and opening need Windows.</para>
/// </remarks>
public sealed class TpmSecretProtector : ISecretProtector {
    private const string Prefix = "tpm1:";
    private const string KeyName = "BelteRia Secret Sealing";
    private const int DataKeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly CngProvider PlatformProvider = new("Microsoft Platform Crypto Provider");

    /// <summary>Whether the value carries this protector's prefix.</summary>
    public static bool Owns(string protectedValue) =>
        protectedValue is not null && protectedValue.StartsWith(Prefix, StringComparison.Ordinal);

    /// <inheritdoc/>
    /// <exception cref="SecretProtectionException">The TPM could not seal the value.</exception>
    [SupportedOSPlatform("windows")]
    public string Protect(ReadOnlySpan<byte> plaintext) {
        byte[] dataKey = RandomNumberGenerator.GetBytes(DataKeySize);
        try {
            byte[] wrapped;
            using (RSA sealing = OpenSealingKey()) {
                wrapped = sealing.Encrypt(dataKey, RSAEncryptionPadding.OaepSHA256);
            }

            int nonceAt = 2 + wrapped.Length;
            int ciphertextAt = nonceAt + NonceSize + TagSize;
            byte[] sealedValue = new byte[ciphertextAt + plaintext.Length];
            Span<byte> output = sealedValue;
            BinaryPrimitives.WriteUInt16BigEndian(output, (ushort)wrapped.Length);
            wrapped.CopyTo(output[2..]);

            Span<byte> nonce = output.Slice(nonceAt, NonceSize);
            Span<byte> tag = output.Slice(nonceAt + NonceSize, TagSize);
            Span<byte> ciphertext = output[ciphertextAt..];
            RandomNumberGenerator.Fill(nonce);

            using (var aes = new AesGcm(dataKey, TagSize)) {
                aes.Encrypt(nonce, plaintext, ciphertext, tag);
            }

            return Prefix + Convert.ToBase64String(sealedValue);
        } catch (CryptographicException exception) {
            throw new SecretProtectionException("The secret could not be sealed with this machine's TPM.", exception);
        } finally {
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }

    /// <inheritdoc/>
    /// <exception cref="SecretProtectionException">
    /// The value is not TPM-sealed, is damaged, or was sealed on another machine.
    /// </exception>
    [SupportedOSPlatform("windows")]
    public byte[] Unprotect(string protectedValue) {
        if (!Owns(protectedValue)) {
            throw new SecretProtectionException("The value is not sealed with the TPM.");
        }

        byte[] sealedValue;
        try {
            sealedValue = Convert.FromBase64String(protectedValue[Prefix.Length..]);
        } catch (FormatException exception) {
            throw new SecretProtectionException("The TPM-sealed value is damaged.", exception);
        }

        int wrappedLength = sealedValue.Length >= 2 ? BinaryPrimitives.ReadUInt16BigEndian(sealedValue) : 0;
        int nonceAt = 2 + wrappedLength;
        int ciphertextAt = nonceAt + NonceSize + TagSize;
        if (wrappedLength == 0 || sealedValue.Length < ciphertextAt) {
            throw new SecretProtectionException("The TPM-sealed value is damaged.");
        }

        ReadOnlySpan<byte> input = sealedValue;
        ReadOnlySpan<byte> wrapped = input.Slice(2, wrappedLength);
        ReadOnlySpan<byte> nonce = input.Slice(nonceAt, NonceSize);
        ReadOnlySpan<byte> tag = input.Slice(nonceAt + NonceSize, TagSize);
        ReadOnlySpan<byte> ciphertext = input[ciphertextAt..];

        byte[]? dataKey = null;
        try {
            using (RSA sealing = OpenSealingKey()) {
                dataKey = sealing.Decrypt(wrapped.ToArray(), RSAEncryptionPadding.OaepSHA256);
            }

            byte[] plaintext = new byte[ciphertext.Length];
            using (var aes = new AesGcm(dataKey, TagSize)) {
                aes.Decrypt(nonce, ciphertext, tag, plaintext);
            }
            return plaintext;
        } catch (CryptographicException exception) {
            throw new SecretProtectionException("The TPM-sealed value could not be opened: it was sealed on another machine, or it is damaged.", exception);
        } finally {
            if (dataKey is not null) {
                CryptographicOperations.ZeroMemory(dataKey);
            }
        }
    }

    /// <summary>
    /// Opens the machine's sealing key in the TPM, creating it (RSA 2048, not exportable) on
    /// first use.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static RSA OpenSealingKey() {
        CngKey key;
        if (CngKey.Exists(KeyName, PlatformProvider, CngKeyOpenOptions.MachineKey)) {
            key = CngKey.Open(KeyName, PlatformProvider, CngKeyOpenOptions.MachineKey);
        } else {
            try {
                key = CngKey.Create(CngAlgorithm.Rsa, KeyName, new CngKeyCreationParameters {
                    Provider = PlatformProvider,
                    KeyCreationOptions = CngKeyCreationOptions.MachineKey,
                    Parameters = { new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None) },
                });
            } catch (CryptographicException) when (CngKey.Exists(KeyName, PlatformProvider, CngKeyOpenOptions.MachineKey)) {
                // Another caller created it in the meantime.
                key = CngKey.Open(KeyName, PlatformProvider, CngKeyOpenOptions.MachineKey);
            }
        }

        // RSACng takes its own handle to the key, so this one is released here.
        using (key) {
            return new RSACng(key);
        }
    }
}
