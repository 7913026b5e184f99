using BelteRia.Domain.Certificates;
using BelteRia.Service.Configuration;
using BelteRia.Windows.Certificates;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Options;

namespace BelteRia.Service.Certificates;

/// <summary>
/// Owns the certificate the HTTPS host presents.
/// </summary>
/// <remarks>
/// <para>
/// This is the single place that decides what the portal serves. It reads the certificate the administrator
/// imported, generated, or picked, and only falls back to the bootstrap certificate from configuration when
/// nothing has been chosen yet. After a restart it comes back the same way, because the administrator
/// interface writes to this provider rather than to configuration.
/// </para>
/// <para>
/// Kestrel's certificate selector runs for every handshake and must not be asynchronous. Serving is therefore a
/// synchronous read of the certificate this provider currently holds. Replacement swaps the reference; a
/// handshake already in flight keeps the certificate it started with.
/// </para>
/// </remarks>
public sealed class PersistedCertificateProvider
{
    private readonly IHttpsCertificateStore store;
    private readonly IHttpsCertificateResolver resolver;
    private readonly IOptions<BelteRiaOptions> options;
    private readonly ILogger<PersistedCertificateProvider> logger;

    /// <summary>
    /// Null until InitializeAsync has run; Current throws while it is null. A replacement assigns a
    /// new reference rather than mutating the certificate, so a handshake already holding the old
    /// one keeps it.
    /// </summary>
    private X509Certificate2? current;
    /// <summary>
    /// True only when the serving certificate is a machine-store pick, in which case no copy of its
    /// private key is persisted.
    /// </summary>
    private bool currentIsStoreReference;
    private string currentOrigin = string.Empty;

    public PersistedCertificateProvider(
        IHttpsCertificateStore store,
        IHttpsCertificateResolver resolver,
        IOptions<BelteRiaOptions> options,
        ILogger<PersistedCertificateProvider> logger)
    {
        this.store = store;
        this.resolver = resolver;
        this.options = options;
        this.logger = logger;
    }

    /// <summary>
    /// The certificate currently in use. Valid once <see cref="InitializeAsync"/> has run, which the host
    /// guarantees before Kestrel starts.
    /// </summary>
    public X509Certificate2 Current =>
        current ?? throw new InvalidOperationException("InitializeAsync must run before the certificate is used.");

    /// <summary>
    /// Where the serving certificate came from, for the administrator interface. The private key never
    /// leaves this process; this is identification only.
    /// </summary>
    public (string Origin, bool IsStoreReference) Provenance => (currentOrigin, currentIsStoreReference);

    /// <summary>
    /// Loads the stored certificate, or creates one from configuration and persists it so the next start
    /// does not have to.
    /// </summary>
    /// <remarks>
    /// If a certificate is stored but cannot be opened, the service logs and serves the bootstrap
    /// certificate. Refusing to start would leave the administrator no way back into the portal from a
    /// fresh browser, which is exactly the situation the stored certificate is supposed to solve.
    /// </remarks>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var stored = await this.store.LoadAsync(cancellationToken).ConfigureAwait(false);

        // A stored choice that fails to open is not overwritten below; it is kept so the next
        // start retries it.
        if (stored is not null && this.TryOpen(stored, out var opened))
        {
            this.current = opened;
            this.currentOrigin = stored.Origin;
            this.currentIsStoreReference = stored.IsStoreReference;

            this.logger.LogInformation(
                "Using stored HTTPS certificate {Subject} ({Thumbprint}), valid until {NotAfterUtc:u}. Origin {Origin}.",
                opened!.Subject,
                opened.Thumbprint,
                opened.NotAfter.ToUniversalTime(),
                stored.Origin);

            this.WarnIfExpiringSoon(opened);

            return;
        }

        // Reached both when nothing is stored and when the stored certificate could not be opened.
        var bootstrap = this.options.Value.Https.Certificate;
        var certificate = this.resolver.Resolve(bootstrap);
        this.current = certificate;
        // The origin records the configured source name, so the administrator interface shows that
        // the bootstrap certificate is in use.
        this.currentOrigin = bootstrap.Source.ToString();
        this.currentIsStoreReference = false;

        // A stored but unopenable choice must not be replaced by the bootstrap certificate, or the
        // administrator's pick would be lost for good after one bad start.
        if (stored is not null)
        {
            this.logger.LogWarning(
                "Serving a temporary certificate {Subject} ({Thumbprint}) from {Source}. " +
                "The stored choice ({Origin}) was kept and will be retried on the next start.",
                certificate.Subject,
                certificate.Thumbprint,
                bootstrap.Source,
                stored.Origin);

            return;
        }

        // Persist what we created, so this is an identity that survives a restart. Without this every start
        // would mint a new certificate and the machine would be distrusted afresh each time.
        await this.store.SaveAsync(
            StoredCertificate.FromCopy(this.resolver.ExportPkcs12(certificate), origin: bootstrap.Source.ToString()),
            cancellationToken).ConfigureAwait(false);

        this.logger.LogWarning(
            "No stored HTTPS certificate. Created one from {Source} and persisted it: {Subject} ({Thumbprint}), " +
            "valid until {NotAfterUtc:u}. Import a CA-signed certificate from the console to replace it.",
            bootstrap.Source,
            certificate.Subject,
            certificate.Thumbprint,
            certificate.NotAfter.ToUniversalTime());
    }

    /// <summary>
    /// Imports a PKCS#12 bundle, persists it and makes it the serving certificate.
    /// </summary>
    public async Task<X509Certificate2> ImportAsync(
        ReadOnlyMemory<byte> pkcs12,
        CancellationToken cancellationToken = default)
    {
        // The bundle is opened before anything is persisted.
        var certificate = this.resolver.LoadFromPkcs12(pkcs12);

        // The bundle is exported again rather than the caller's bytes being stored, so what is
        // persisted is what the resolver actually opened.
        return await this.AdoptAsync(
            certificate,
            StoredCertificate.FromCopy(this.resolver.ExportPkcs12(certificate), "Imported"),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Generates a new self-signed certificate and makes it the serving certificate.
    /// </summary>
    public async Task<X509Certificate2> GenerateSelfSignedAsync(
        string? subjectName = null,
        CancellationToken cancellationToken = default)
    {
        var selection = new HttpsCertificateSelection
        {
            Source = HttpsCertificateSource.SelfSigned,
            SubjectName = string.IsNullOrWhiteSpace(subjectName) ? null : subjectName.Trim(),
        };

        var certificate = this.resolver.Resolve(selection);

        return await this.AdoptAsync(
            certificate,
            StoredCertificate.FromCopy(this.resolver.ExportPkcs12(certificate), "SelfSigned"),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Picks a certificate that already lives in the machine store and uses it, without storing a copy of
    /// its private key.
    /// </summary>
    public async Task<X509Certificate2> UseStoreCertificateAsync(
        string thumbprint,
        CancellationToken cancellationToken = default)
    {
        var selection = new HttpsCertificateSelection
        {
            Source = HttpsCertificateSource.Store,
            Thumbprint = thumbprint,
        };

        var certificate = this.resolver.Resolve(selection);

        // Only the thumbprint is persisted here; on the next start TryOpen finds the certificate
        // in the machine store again by that thumbprint.
        return await this.AdoptAsync(
            certificate,
            StoredCertificate.FromStoreReference(certificate.Thumbprint, "MachineStore"),
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<X509Certificate2> AdoptAsync(
        X509Certificate2 candidate,
        StoredCertificate toStore,
        CancellationToken cancellationToken)
    {
        // Persist before swapping. If persisting fails we must not have already changed what we serve, or
        // the running service and the stored choice disagree until the next restart.
        await this.store.SaveAsync(toStore, cancellationToken).ConfigureAwait(false);

        // The previous certificate is captured before the swap so that it can be logged and
        // disposed of afterwards.
        var previous = this.current;

        this.current = candidate;
        this.currentOrigin = toStore.Origin;
        this.currentIsStoreReference = toStore.IsStoreReference;

        // Certificate thumbprints and validity dates are not secrets.
        this.logger.LogInformation(
            "HTTPS certificate replaced. Now serving {Subject} ({Thumbprint}), valid until {NotAfterUtc:u}, origin {Origin}. " +
            "Previous was {PreviousThumbprint}.",
            candidate.Subject,
            candidate.Thumbprint,
            candidate.NotAfter.ToUniversalTime(),
            toStore.Origin,
            previous?.Thumbprint ?? "(none)");

        this.WarnIfExpiringSoon(candidate);

        // Disposal comes last, after the new reference is in place, so the selector never reads a
        // disposed certificate. A handshake that began with the old one may still hold it at that
        // point.
        previous?.Dispose();

        return candidate;
    }

    /// <summary>
    /// Only CertificateResolutionException is caught, so any other failure propagates out of
    /// InitializeAsync.
    /// </summary>
    private bool TryOpen(StoredCertificate stored, out X509Certificate2? certificate)
    {
        try
        {
            certificate = stored.IsStoreReference
                ? this.resolver.Resolve(new HttpsCertificateSelection
                {
                    Source = HttpsCertificateSource.Store,
                    Thumbprint = stored.StoreThumbprint,
                })
                : this.resolver.LoadFromPkcs12(stored.Pkcs12);

            return true;
        }
        catch (CertificateResolutionException error)
        {
            // Serving the bootstrap certificate is preferable to failing to start.
            this.logger.LogError(
                error,
                "The stored HTTPS certificate ({Origin}) could not be opened. Falling back to the bootstrap certificate "
                    + "so the console stays reachable; browsers will warn until an administrator picks another one.",
                stored.Origin);

            certificate = null;

            return false;
        }
    }

    private void WarnIfExpiringSoon(X509Certificate2 certificate)
    {
        // Both sides are in UTC, because NotAfter is in local time and would otherwise be skewed
        // by the machine's offset.
        var remaining = certificate.NotAfter.ToUniversalTime() - DateTime.UtcNow;

        // A certificate that has already expired is logged as an error and skips the 30-day
        // warning.
        if (remaining <= TimeSpan.Zero)
        {
            this.logger.LogError(
                "The HTTPS certificate {Thumbprint} expired on {NotAfterUtc:u}. Browsers will refuse the portal until it is replaced.",
                certificate.Thumbprint,
                certificate.NotAfter.ToUniversalTime());

            return;
        }

        if (remaining <= TimeSpan.FromDays(30))
        {
            this.logger.LogWarning(
                "The HTTPS certificate {Thumbprint} expires in {Days} day(s), on {NotAfterUtc:u}.",
                certificate.Thumbprint,
                (int)remaining.TotalDays,
                certificate.NotAfter.ToUniversalTime());
        }
    }
}
