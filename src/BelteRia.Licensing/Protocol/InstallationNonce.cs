using System.Security.Cryptography;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// Activation nonce generation: fresh cryptographically secure random bytes
/// per call.
/// </summary>
public static class InstallationNonce
{
    /// <summary>
    /// Nonce length in bytes.
    /// </summary>
    public const int Length = 32;

    /// <summary>
    /// Each call returns a new array, so the caller owns it and no two requests share a buffer.
    /// </summary>
    public static byte[] Generate() => RandomNumberGenerator.GetBytes(Length);
}
