// Stands in for MigratingSecretProtector (TPM sealing, DPAPI): AES-256-GCM under a key kept in a
// file in the data folder, made on first use and readable by the service's user only.
using System.Runtime.Versioning;
using System.Security.Cryptography;
using BelteRia.Domain.Security;
using BelteRia.Service.Configuration;
using Microsoft.Extensions.Options;

namespace BelteRia.Stubs.WindowsHost;

/// <remarks>
/// Stored form: the prefix, then base64 of the 12-byte nonce, the 16-byte tag and the ciphertext.
/// </remarks>
[UnsupportedOSPlatform("windows")]
internal sealed class KeyFileSecretProtector : ISecretProtector
{
    private const string Prefix = "keyfile1:";
    private const string KeyFileName = "secret-protection.key";
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly object gate = new();
    private readonly string keyPath;
    private byte[]? key;

    public KeyFileSecretProtector(IOptions<BelteRiaOptions> options)
    {
        keyPath = Path.Combine(options.Value.Data.Directory, KeyFileName);
    }

    /// <inheritdoc/>
    /// <exception cref="SecretProtectionException">The key file could not be made or read.</exception>
    public string Protect(ReadOnlySpan<byte> plaintext)
    {
        var sealedValue = new byte[NonceSize + TagSize + plaintext.Length];
        Span<byte> nonce = sealedValue.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        try
        {
            using var aes = new AesGcm(Key(), TagSize);
            aes.Encrypt(nonce, plaintext, sealedValue.AsSpan(NonceSize + TagSize), sealedValue.AsSpan(NonceSize, TagSize));
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
        {
            throw new SecretProtectionException($"The secret could not be protected with the key file {keyPath}.", exception);
        }

        return Prefix + Convert.ToBase64String(sealedValue);
    }

    /// <inheritdoc/>
    /// <exception cref="SecretProtectionException">
    /// The value was not protected here, is damaged, or the key file could not be read.
    /// </exception>
    public byte[] Unprotect(string protectedValue)
    {
        if (protectedValue is null || !protectedValue.StartsWith(Prefix, StringComparison.Ordinal))
        {
            throw new SecretProtectionException("The value was not protected with this host's key file.");
        }

        try
        {
            var sealedValue = Convert.FromBase64String(protectedValue[Prefix.Length..]);
            if (sealedValue.Length < NonceSize + TagSize)
            {
                throw new SecretProtectionException("The protected value is truncated.");
            }

            var plaintext = new byte[sealedValue.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key(), TagSize);
            aes.Decrypt(sealedValue.AsSpan(0, NonceSize), sealedValue.AsSpan(NonceSize + TagSize), sealedValue.AsSpan(NonceSize, TagSize), plaintext);
            return plaintext;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or IOException or UnauthorizedAccessException)
        {
            throw new SecretProtectionException($"The secret could not be opened with the key file {keyPath}.", exception);
        }
    }

    private byte[] Key()
    {
        lock (gate)
        {
            return key ??= LoadOrCreate();
        }
    }

    private byte[] LoadOrCreate()
    {
        if (!File.Exists(keyPath))
        {
            // Written whole under another name and moved without overwriting, so the key is never
            // seen half written and a key already there is never replaced.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyPath))!);
            var draft = keyPath + "." + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(draft, []);
            File.SetUnixFileMode(draft, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.WriteAllBytes(draft, RandomNumberGenerator.GetBytes(KeySize));
            try
            {
                File.Move(draft, keyPath, overwrite: false);
            }
            catch (IOException) when (File.Exists(keyPath))
            {
                File.Delete(draft);
            }
        }

        var stored = File.ReadAllBytes(keyPath);
        return stored.Length == KeySize
            ? stored
            : throw new CryptographicException($"The key file {keyPath} does not hold a {KeySize}-byte key.");
    }
}
