namespace BelteRia.Domain.Certificates;

/// <summary>
/// Where the HTTPS certificate lives, for an Access Node reaching the portal directly.
///
/// <para>The document store is the right keeper: it is the Control Node's encrypted
/// SQLite database, so the certificate's password is ciphered at rest by the database's
/// own Data Protection key, and the one Control Node can publish the same certificate to
/// every Access Node — which is how the access mesh shares one front door.</para>
///
/// <para>Style matches the other stores: every read takes the cancellation
/// token through every step, from the connection down to the query.</para>
/// </summary>
public interface IHttpsCertificateStore
{
    /// <summary>
    /// Returns the stored certificate record; its password is ciphered at rest by the database's
    /// Data Protection key.
    /// </summary>
    Task<StoredCertificate?> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Whatever is saved here is what the Control Node publishes to every Access Node.
    /// </summary>
    Task SaveAsync(StoredCertificate certificate, CancellationToken cancellationToken = default);
}
