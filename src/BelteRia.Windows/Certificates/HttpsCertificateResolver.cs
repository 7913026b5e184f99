/*
 * Turns an operator's certificate selection into an X509Certificate2 for the HTTPS listener. The
 * selection can be a thumbprint in the My store, a PFX file path, or a request to generate a
 * self-signed certificate. The class also lists the store, loads PKCS#12 bytes and exports
 * certificates back to PKCS#12. Resolve and LoadFromPkcs12 both end in EnsureUsable, which needs a
 * private key and a successful RSA or ECDSA test signature. Any failure surfaces as a
 * CertificateResolutionException with a remedy. Loaded and generated keys use machine-key,
 * exportable, persisted storage, so ExportPkcs12 can write them out again.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BelteRia.Windows.Certificates;

/// <summary>
/// Resolves the operator's certificate selection into an X509Certificate2 suitable for the
/// HTTPS listener, and confirms the current account can use its private key.
/// </summary>
public sealed class HttpsCertificateResolver : IHttpsCertificateResolver
{
    /// <summary>
    /// Chosen once at construction, with LocalMachine as the default. Both the thumbprint lookup
    /// and the store listing open StoreName.My at this location.
    /// </summary>
    private readonly StoreLocation storeLocation;

    /// <param name="storeLocation">The store the Store source and the store listing read.</param>
    public HttpsCertificateResolver(StoreLocation storeLocation = StoreLocation.LocalMachine) => this.storeLocation = storeLocation;

    /// <inheritdoc />
    public X509Certificate2 Resolve(HttpsCertificateSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);

        // An enum value outside the three known sources is not defaulted; it throws with the value
        // in the message.
        X509Certificate2 certificate = selection.Source switch
        {
            HttpsCertificateSource.Store => FromStore(selection),
            HttpsCertificateSource.File => FromFile(selection),
            HttpsCertificateSource.SelfSigned => CreateSelfSigned(selection),
            _ => throw new CertificateResolutionException($"Unknown certificate source: {selection.Source}."),
        };

        // Self-signed certificates are checked too, so every certificate Resolve returns has a
        // private key this account has just signed with.
        EnsureUsable(certificate, selection.Source);
        return certificate;
    }

    /// <inheritdoc />
    public X509Certificate2 LoadFromPkcs12(ReadOnlyMemory<byte> pkcs12)
    {
        // Empty content is rejected here, so the loader never sees zero bytes and the caller gets
        // a domain error instead of a cryptographic one.
        if (pkcs12.IsEmpty)
        {
            throw new CertificateResolutionException("The certificate content is empty.");
        }

        X509Certificate2 certificate;
        try
        {
            // No password is supplied. The flags keep the key in the machine key set, exportable
            // and persisted, so ExportPkcs12 can write it out again.
            certificate = X509CertificateLoader.LoadPkcs12(pkcs12.Span, null, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }
        catch (CryptographicException exception)
        {
            throw new CertificateResolutionException("The stored certificate could not be read as PKCS#12.", exception);
        }

        // Tagged as File so that a key-access failure suggests the file-oriented remedy rather
        // than the store permission steps.
        EnsureUsable(certificate, HttpsCertificateSource.File);
        return certificate;
    }

    /// <inheritdoc />
    public IReadOnlyList<StoreCertificateCandidate> ListMachineStore()
    {
        using X509Store store = new(StoreName.My, storeLocation);
        store.Open(OpenFlags.ReadOnly);

        List<StoreCertificateCandidate> candidates = [];
        foreach (X509Certificate2 certificate in store.Certificates)
        {
            // Each store certificate is disposed once its fields are copied; the candidates keep
            // only strings, a date and the verdict.
            using (certificate)
            {
                string? impediment = null;
                try
                {
                    // A failed check does not abort the listing; its message becomes the
                    // candidate's Impediment, and IsUsable is false.
                    EnsureUsable(certificate, HttpsCertificateSource.Store);
                }
                catch (CertificateResolutionException exception)
                {
                    impediment = exception.Message;
                }

                candidates.Add(new StoreCertificateCandidate
                {
                    Thumbprint = certificate.Thumbprint,
                    Subject = certificate.Subject,
                    Issuer = certificate.Issuer,
                    NotAfterUtc = certificate.NotAfter.ToUniversalTime(),
                    IsUsable = impediment is null,
                    Impediment = impediment,
                });
            }
        }

        // Usable certificates come first, and within each group the latest expiry comes first. A
        // usable certificate expiring later precedes a usable one expiring sooner, and both
        // precede every unusable one.
        return [.. candidates.OrderByDescending(candidate => candidate.IsUsable).ThenByDescending(candidate => candidate.NotAfterUtc)];
    }

    /// <inheritdoc />
    public byte[] ExportPkcs12(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        try
        {
            // Exported without a password; this fails when the key was imported as non-exportable.
            return certificate.Export(X509ContentType.Pfx);
        }
        catch (CryptographicException exception)
        {
            throw new CertificateResolutionException($"Certificate {Describe(certificate)} could not be exported. Its private key is most likely marked non-exportable, which prevents the product from persisting it.", exception);
        }
    }

    /// <summary>
    /// Looks up the thumbprint in the resolver's My store only. Whitespace or a null thumbprint is rejected
    /// before the store is opened.
    /// </summary>
    private X509Certificate2 FromStore(HttpsCertificateSelection selection)
    {
        if (string.IsNullOrWhiteSpace(selection.Thumbprint))
        {
            throw new CertificateResolutionException("The \"Store\" source requires the certificate thumbprint.");
        }

        // Keeps only ASCII letters and digits, so a pasted value such as "ab:cd 12" becomes
        // "ABCD12" before it is compared.
        string thumbprint = new([.. selection.Thumbprint.Where(char.IsAsciiLetterOrDigit)]);
        thumbprint = thumbprint.ToUpperInvariant();

        using X509Store store = new(StoreName.My, storeLocation);
        store.Open(OpenFlags.ReadOnly);

        foreach (X509Certificate2 certificate in store.Certificates)
        {
            // Returns the first certificate whose thumbprint matches, ignoring case.
            if (string.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                return certificate;
            }
        }

        throw new CertificateResolutionException($"No certificate with thumbprint {thumbprint} in Local Computer\\Personal. Check that it was imported into the computer store rather than the user store.");
    }

    private static X509Certificate2 FromFile(HttpsCertificateSelection selection)
    {
        if (string.IsNullOrWhiteSpace(selection.Path))
        {
            throw new CertificateResolutionException("The \"File\" source requires the path to the PFX file.");
        }

        if (!File.Exists(selection.Path))
        {
            throw new CertificateResolutionException($"Certificate file not found: {selection.Path}");
        }

        try
        {
            // Uses the same null password and key flags as LoadFromPkcs12, so a file-loaded key is
            // also exportable and persisted.
            return X509CertificateLoader.LoadPkcs12FromFile(selection.Path, null, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }
        catch (CryptographicException exception)
        {
            throw new CertificateResolutionException($"Could not read the PFX at {selection.Path}. If it is password protected, importing it through the console is the supported path.", exception);
        }
    }

    private static X509Certificate2 CreateSelfSigned(HttpsCertificateSelection selection)
    {
        // A missing or whitespace-only subject falls back to the machine name.
        string subjectName = string.IsNullOrWhiteSpace(selection.SubjectName) ? Environment.MachineName : selection.SubjectName;

        using RSA key = RSA.Create(2048);
        CertificateRequest request = new($"CN={subjectName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // Marked critical as not a certificate authority, with key usage limited to signing and
        // key encipherment.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(certificateAuthority: false, hasPathLengthConstraint: false, pathLengthConstraint: 0, critical: true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, critical: true));
        // The extended key usage is TLS server authentication only.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], critical: false));

        SubjectAlternativeNameBuilder san = new();
        san.AddDnsName(subjectName);
        // Adds the machine name as a second DNS entry only when the subject differs from it,
        // avoiding a duplicate.
        if (!string.Equals(subjectName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            san.AddDnsName(Environment.MachineName);
        }

        san.AddDnsName("localhost");
        // Each collected interface address becomes an IP entry, so clients connecting by address
        // also match the certificate.
        foreach (IPAddress address in LocalAddresses())
        {
            san.AddIpAddress(address);
        }

        request.CertificateExtensions.Add(san.Build(critical: false));

        // Validity starts five minutes before now so a client whose clock is slightly behind does
        // not treat it as not yet valid; it lasts one year.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        using X509Certificate2 transient = request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(1));

        // Round-trip through PKCS#12 so the private key material is machine-bound and persistable.
        return X509CertificateLoader.LoadPkcs12(transient.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
    }

    private static IEnumerable<IPAddress> LocalAddresses()
    {
        List<IPAddress> addresses = [];
        try
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are down or are loopback contribute no addresses.
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation entry in adapter.GetIPProperties().UnicastAddresses)
                {
                    IPAddress address = entry.Address;
                    // Loopback and IPv6 link-local addresses are skipped, even on interfaces that
                    // are up.
                    if (IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal)
                    {
                        continue;
                    }

                    addresses.Add(address);
                }
            }
        }
        catch (Exception)
        {
            // Enumeration can fail in restricted contexts; a DNS name is still present.
        }

        // This list may be empty if enumeration threw; the certificate then carries only DNS
        // names.
        return addresses;
    }

    private static void EnsureUsable(X509Certificate2 certificate, HttpsCertificateSource source)
    {
        // A public-only certificate fails here before any key access is attempted.
        if (!certificate.HasPrivateKey)
        {
            throw new CertificateResolutionException($"Certificate {Describe(certificate)} has no associated private key. A certificate carrying only the public part is not usable for TLS.");
        }

        try
        {
            using RSA? rsa = certificate.GetRSAPrivateKey();
            if (rsa is not null)
            {
                // Signing three bytes proves the key can be opened by this account, not merely
                // that one is referenced. A permission problem shows up here as a
                // CryptographicException.
                rsa.SignData([1, 2, 3], HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return;
            }

            using ECDsa? ecdsa = certificate.GetECDsaPrivateKey();
            if (ecdsa is not null)
            {
                ecdsa.SignData([1, 2, 3], HashAlgorithmName.SHA256);
                return;
            }

            // Raised for keys that are neither RSA nor ECDSA. It is not a CryptographicException,
            // so it passes the catch below unchanged.
            throw new CertificateResolutionException($"Certificate {Describe(certificate)} uses a key algorithm this product does not support for TLS.");
        }
        catch (CryptographicException exception)
        {
            // The remedy depends on the source: store certificates get the steps for granting key
            // permission, and other sources get a file-oriented hint.
            string remedy = source == HttpsCertificateSource.Store
                ? "Grant the service account read permission on the private key (in MMC: Certificates, right click, All Tasks, Manage Private Keys)."
                : "Check that the private key accompanies the file and is accessible to the service account.";
            throw new CertificateResolutionException($"The private key of certificate {Describe(certificate)} exists but could not be used by the current account. {remedy}", exception);
        }
    }

    /// <summary>
    /// Produces text like "CN=host" (thumbprint) for error messages, quoting the subject.
    /// </summary>
    private static string Describe(X509Certificate2 certificate) => $"\"{certificate.Subject}\" ({certificate.Thumbprint})";
}
