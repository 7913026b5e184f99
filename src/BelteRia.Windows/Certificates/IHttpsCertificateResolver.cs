using System.Security.Cryptography.X509Certificates;

namespace BelteRia.Windows.Certificates;

/// <summary>
/// Turns certificate selections and stored PKCS#12 content into certificates the HTTPS listener can serve.
/// </summary>
public interface IHttpsCertificateResolver
{
    /// <summary>Resolves the selection and confirms its private key is usable.</summary>
    /// <exception cref="CertificateResolutionException">The selection cannot be served.</exception>
    X509Certificate2 Resolve(HttpsCertificateSelection selection);

    /// <summary>Loads password-less PKCS#12 content and confirms its private key is usable.</summary>
    /// <exception cref="CertificateResolutionException">The content cannot be read or served.</exception>
    X509Certificate2 LoadFromPkcs12(ReadOnlyMemory<byte> pkcs12);

    /// <summary>Lists the certificates in Local Computer\Personal, each with whether it can be served.</summary>
    IReadOnlyList<StoreCertificateCandidate> ListMachineStore();

    /// <summary>Exports the certificate with its private key as password-less PKCS#12.</summary>
    /// <exception cref="CertificateResolutionException">The private key cannot be exported.</exception>
    byte[] ExportPkcs12(X509Certificate2 certificate);
}
