namespace BelteRia.Windows.Certificates;

/// <summary>
/// A certificate selection or content cannot be served; the message is meant for the operator.
/// </summary>
public sealed class CertificateResolutionException : Exception
{
    /// <summary>Creates the exception with an operator-facing message.</summary>
    public CertificateResolutionException(string message)
        : base(message)
    {
    }

    /// <summary>Creates the exception with an operator-facing message and its cause.</summary>
    public CertificateResolutionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
