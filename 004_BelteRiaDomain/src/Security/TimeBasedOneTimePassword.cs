using System.Security.Cryptography;

namespace BelteRia.Domain.Security;

/// <summary>
/// The pairing handshake's one-time password (RFC 6238 arithmetic). A device stores the
/// secret the pairing emitted, and the current code is derived from it and the clock.
/// </summary>
public static class TimeBasedOneTimePassword
{
    /// <summary>
    /// 160 bits, the key length RFC 4226 settles on.
    /// </summary>
    public const int SecretBytes = 20;

    /// <summary>Six digits per code.</summary>
    public const int Digits = 6;

    /// <summary>
    /// Steps of clock drift accepted either side of now. Every extra step is an extra
    /// eligible code for the same six-digit space, so keep this at 1.
    /// </summary>
    public const int DefaultTolerance = 1;

    /// <summary>A fresh random secret of <see cref="SecretBytes"/> bytes.</summary>
    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(SecretBytes);

    /// <summary>Which thirty-second period <paramref name="instant"/> falls in.</summary>
    public static long StepAt(DateTimeOffset instant) =>
        instant.ToUnixTimeSeconds() / (long)Step.TotalSeconds;

    /// <summary>The length of one time step.</summary>
    public static TimeSpan Step { get; } = TimeSpan.FromSeconds(30);
}
