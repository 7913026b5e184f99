/*
 * Tests the HTTPS certificate resolver's self-signed and file sources, along with its PKCS#12
 * export and load, using a temp folder for PFX files. Certificates for the file tests come from
 * Create, a self-signed RSA 2048 certificate valid for thirty days.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BelteRia.Windows.Certificates;

namespace BelteRia.Tests.Windows;

public sealed class HttpsCertificateResolverTests : IDisposable
{
    private readonly HttpsCertificateResolver resolver = new();
    private readonly string folder = Directory.CreateTempSubdirectory("belteria-cert-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Theory]
    [InlineData("portal.example.test")]
    [InlineData(null)]
    public void SelfSigned_is_a_server_certificate_for_the_subject_or_the_machine_name(string? subject)
    {
        using X509Certificate2 certificate = resolver.Resolve(new HttpsCertificateSelection { Source = HttpsCertificateSource.SelfSigned, SubjectName = subject });

        // With no subject given, the resolver is expected to fall back to the machine name for
        // both the common name and the DNS name.
        string expected = subject ?? Environment.MachineName;
        Assert.Equal($"CN={expected}", certificate.Subject);
        Assert.True(certificate.HasPrivateKey);
        Assert.Equal(expected, certificate.GetNameInfo(X509NameType.DnsName, forIssuer: false));
        // Allows one day either side of a one-year lifetime, so time passing during the test
        // cannot fail it.
        Assert.InRange(certificate.NotAfter.ToUniversalTime(), DateTime.UtcNow.AddDays(364), DateTime.UtcNow.AddDays(366));
        // 1.3.6.1.5.5.7.3.1 is the server authentication extended key usage, which marks the
        // certificate as usable by a TLS server.
        Assert.Contains(certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single().EnhancedKeyUsages.Cast<Oid>(), oid => oid.Value == "1.3.6.1.5.5.7.3.1");
    }

    [Fact]
    public void File_loads_a_password_less_pfx_and_the_export_round_trips_through_pkcs12()
    {
        using X509Certificate2 original = Create();
        string path = Path.Combine(folder, "portal.pfx");
        // Exported without a password, the form the file source is expected to load.
        File.WriteAllBytes(path, original.Export(X509ContentType.Pfx));

        using X509Certificate2 fromFile = resolver.Resolve(new HttpsCertificateSelection { Source = HttpsCertificateSource.File, Path = path });
        using X509Certificate2 roundTripped = resolver.LoadFromPkcs12(resolver.ExportPkcs12(fromFile));

        // Matching thumbprints show that the same certificate came back through both the file load
        // and the export-then-load round trip.
        Assert.Equal(original.Thumbprint, fromFile.Thumbprint);
        Assert.Equal(original.Thumbprint, roundTripped.Thumbprint);
        Assert.True(roundTripped.HasPrivateKey);
    }

    [Theory]
    [InlineData("no-path")]
    [InlineData("missing")]
    [InlineData("password")]
    [InlineData("public-only")]
    public void File_refuses_what_cannot_be_served(string problem)
    {
        using X509Certificate2 certificate = Create();
        string path = Path.Combine(folder, "portal.pfx");
        if (problem == "password")
        {
            // A password-protected PFX must be refused, since the selection sets no password.
            File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, "secret"));
        }
        else if (problem == "public-only")
        {
            using X509Certificate2 publicOnly = X509CertificateLoader.LoadCertificate(certificate.RawData);
            // The certificate was reloaded from RawData alone, so this PFX carries no private key
            // to serve with.
            File.WriteAllBytes(path, publicOnly.Export(X509ContentType.Pfx));
        }

        // A single space gives a blank path in the no-path case, while the missing case points at
        // a file that was never written.
        var selection = new HttpsCertificateSelection { Source = HttpsCertificateSource.File, Path = problem == "no-path" ? " " : path };

        Assert.Throws<CertificateResolutionException>(() => resolver.Resolve(selection));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(64)]
    public void LoadFromPkcs12_refuses_empty_or_unreadable_content(int length)
    {
        // Length 0 gives empty input, and 64 gives random bytes that do not form a PKCS#12
        // structure.
        Assert.Throws<CertificateResolutionException>(() => resolver.LoadFromPkcs12(RandomNumberGenerator.GetBytes(length)));
    }

    private static X509Certificate2 Create()
    {
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=file.example.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Starting a minute in the past makes the certificate valid at once, despite small clock
        // differences.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(30));
    }
}
