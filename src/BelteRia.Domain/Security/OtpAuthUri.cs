namespace BelteRia.Domain.Security;

/// <summary>
/// The <c>otpauth://totp/</c> provisioning URI an authenticator app reads from the QR code, with
/// the parameters <see cref="TimeBasedOneTimePassword"/> verifies against.
/// </summary>
public static class OtpAuthUri
{
    public static string For(string issuer, string accountName, ReadOnlySpan<byte> secret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(issuer);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountName);

        var escapedIssuer = Uri.EscapeDataString(issuer);
        return $"otpauth://totp/{escapedIssuer}:{Uri.EscapeDataString(accountName)}" +
               $"?secret={Base32.Encode(secret)}&issuer={escapedIssuer}&algorithm=SHA1" +
               $"&digits={TimeBasedOneTimePassword.Digits}&period={(int)TimeBasedOneTimePassword.Step.TotalSeconds}";
    }
}
