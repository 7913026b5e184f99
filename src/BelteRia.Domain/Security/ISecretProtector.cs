namespace BelteRia.Domain.Security;

/// <summary>
/// Protects a short secret at rest, domain-agnostic: bytes in, bytes out. The one
/// implementation is DPAPI and it lives in Infrastructure with Windows interop.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// The returned string is what gets stored; only Unprotect on the same DPAPI scope turns it
    /// back into bytes.
    /// </summary>
    string Protect(ReadOnlySpan<byte> plaintext);
    byte[] Unprotect(string protectedValue);
}
