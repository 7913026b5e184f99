namespace BelteRia.Windows.Certificates;

/// <summary>
/// The operator's choice of HTTPS certificate, bound from configuration or built by the service.
/// </summary>
public sealed class HttpsCertificateSelection
{
    /// <summary>Where the certificate comes from.</summary>
    public HttpsCertificateSource Source { get; init; }

    /// <summary>Thumbprint of the store certificate; used with <see cref="HttpsCertificateSource.Store"/>.</summary>
    public string? Thumbprint { get; init; }

    /// <summary>Path of the PFX file; used with <see cref="HttpsCertificateSource.File"/>.</summary>
    public string? Path { get; init; }

    /// <summary>
    /// Subject (CN and first DNS name) of a self-signed certificate; the machine name when empty.
    /// </summary>
    public string? SubjectName { get; init; }
}
