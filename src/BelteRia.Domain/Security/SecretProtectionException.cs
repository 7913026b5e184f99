namespace BelteRia.Domain.Security;

/// <summary>
/// An <see cref="ISecretProtector"/> could not protect or unprotect a secret, e.g. one protected
/// on another machine.
/// </summary>
public sealed class SecretProtectionException : Exception
{
    public SecretProtectionException(string message)
        : base(message)
    {
    }

    public SecretProtectionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
