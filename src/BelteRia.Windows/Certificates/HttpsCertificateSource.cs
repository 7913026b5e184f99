namespace BelteRia.Windows.Certificates;

/// <summary>
/// Where the HTTPS certificate comes from.
/// </summary>
public enum HttpsCertificateSource
{
    /// <summary>A certificate in Local Computer\Personal, found by thumbprint.</summary>
    Store,

    /// <summary>A password-less PFX file on disk.</summary>
    File,

    /// <summary>A self-signed certificate created for this machine.</summary>
    SelfSigned,
}
