using System.Security.Cryptography;
using System.Text;
using BelteRia.Domain.Security;

namespace BelteRia.Domain.Printing;

/// <summary>
/// The bearer token an enrolled Agent connects with. Only its hash is stored.
/// </summary>
public static class PrintAgentToken
{
    /// <summary>A fresh random token, URL-safe base64 without padding.</summary>
    public static string Issue() => RandomToken.New();

    /// <summary>SHA-256 of the token's UTF-8 bytes, as 64 lower-case hexadecimal digits.</summary>
    public static string Hash(string token)
    {
        ArgumentNullException.ThrowIfNull(token);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    }
}
