/*
 * Draws 32 bytes from the cryptographic generator and rewrites their base64 into the URL-safe
 * alphabet, with the padding dropped.
 */
using System.Security.Cryptography;

namespace BelteRia.Domain.Security;

/// <summary>Unguessable handles: 32 random bytes, URL-safe base64 without padding.</summary>
public static class RandomToken
{
    private const int EntropyBytes = 32;

    /// <summary>
    /// The 32 bytes encode to 44 base64 characters ending in one '=', so every token is 43
    /// characters long.
    /// </summary>
    public static string New() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(EntropyBytes))
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
}
