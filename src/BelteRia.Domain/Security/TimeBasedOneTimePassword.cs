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

    /// <summary>
    /// Checks <paramref name="code"/> against the codes of the steps from
    /// <paramref name="step"/> − <paramref name="tolerance"/> to <paramref name="step"/> +
    /// <paramref name="tolerance"/> (HMAC-SHA1, <see cref="Digits"/> digits). Every step in the
    /// window is computed and compared in constant time, so timing tells nothing about which one
    /// matched.
    /// </summary>
    /// <param name="acceptedStep">The step whose code matched; the caller records it so the code is not used again.</param>
    public static bool TryVerify(
        byte[] secret,
        string? code,
        long step,
        out long acceptedStep,
        int tolerance = DefaultTolerance)
    {
        ArgumentNullException.ThrowIfNull(secret);
        ArgumentOutOfRangeException.ThrowIfNegative(tolerance);

        acceptedStep = 0;
        if (code is null || code.Length != Digits || !code.All(char.IsAsciiDigit))
        {
            return false;
        }

        Span<byte> presented = stackalloc byte[Digits];
        Span<byte> expected = stackalloc byte[Digits];
        System.Text.Encoding.ASCII.GetBytes(code, presented);

        var matched = false;
        for (var candidate = step - tolerance; candidate <= step + tolerance; candidate++)
        {
            WriteCode(secret, candidate, expected);
            if (CryptographicOperations.FixedTimeEquals(presented, expected) && !matched)
            {
                matched = true;
                acceptedStep = candidate;
            }
        }

        return matched;
    }

    /// <summary>RFC 4226 HOTP of <paramref name="counter"/>, written as ASCII digits.</summary>
    private static void WriteCode(byte[] secret, long counter, Span<byte> destination)
    {
        Span<byte> message = stackalloc byte[sizeof(long)];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(message, counter);
        Span<byte> hash = stackalloc byte[HMACSHA1.HashSizeInBytes];
        HMACSHA1.HashData(secret, message, hash);

        var offset = hash[^1] & 0x0F;
        var binary = ((hash[offset] & 0x7F) << 24)
                     | (hash[offset + 1] << 16)
                     | (hash[offset + 2] << 8)
                     | hash[offset + 3];
        var value = binary % 1_000_000;
        for (var index = Digits - 1; index >= 0; index--)
        {
            destination[index] = (byte)('0' + value % 10);
            value /= 10;
        }
    }
}
