using System.Runtime.Versioning;
using System.Security.Cryptography;
using BelteRia.Domain.Security;

namespace BelteRia.Infrastructure.Security;

/// <summary>
/// The prior protector: Windows DPAPI in the machine scope, so the service account and any
/// administrator on this machine can read a value, and no other machine can. Values are base64
/// behind <see cref="Prefix"/>. Read-only once wrapped by the TPM migrating protector.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>The tag in front of every value this protector writes.</summary>
    private const string Prefix = "dpapi:";

    public string Protect(ReadOnlySpan<byte> plaintext)
    {
        var data = plaintext.ToArray();
        try
        {
            return Prefix + Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine));
        }
        catch (CryptographicException exception)
        {
            throw new SecretProtectionException("DPAPI could not protect the secret.", exception);
        }
        finally
        {
            Array.Clear(data);
        }
    }

    public byte[] Unprotect(string protectedValue)
    {
        if (string.IsNullOrEmpty(protectedValue))
        {
            throw new SecretProtectionException("The value is not in the DPAPI format.");
        }

        // A value written before the prefix existed is the bare base64 of the DPAPI blob.
        var encoded = protectedValue.StartsWith(Prefix, StringComparison.Ordinal) ? protectedValue[Prefix.Length..] : protectedValue;
        try
        {
            return ProtectedData.Unprotect(Convert.FromBase64String(encoded), null, DataProtectionScope.LocalMachine);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            // Typically a value protected on another machine.
            throw new SecretProtectionException("DPAPI could not unprotect the secret on this machine.", exception);
        }
    }
}
