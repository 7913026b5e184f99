/*
 * Persists one HTTPS certificate as a protected row in the secrets table, under one of two keys
 * depending on whether the certificate is a copied PKCS#12 blob or a thumbprint reference to a
 * store entry. SaveAsync protects the plain bytes, inserts or updates the row for the chosen key,
 * and then deletes the row under the other key, so normally only one form remains. LoadAsync reads
 * both keys and returns the most recently updated row, so if both rows exist the newer one wins.
 * Each call opens and disposes its own database context.
 */
using BelteRia.Domain.Certificates;
using BelteRia.Domain.Security;
using BelteRia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelteRia.Infrastructure.Certificates;

/// <summary>
/// Keeps the node's managed HTTPS certificate in the protected-secret store. A copied
/// certificate is stored as its protected bytes; a store reference is stored as its
/// thumbprint string and never carries the private key.
/// </summary>
public sealed class SqliteHttpsCertificateStore : IHttpsCertificateStore
{
    /// <summary>
    /// Row key for a copied certificate; SaveAsync deletes this row whenever a reference is saved,
    /// and the reverse holds for the reference key.
    /// </summary>
    internal const string SecretKey = "https-certificate";
    internal const string ReferenceSecretKey = "https-certificate-reference";

    private readonly IDbContextFactory<BelteRiaDbContext> contextFactory;
    private readonly ISecretProtector protector;
    private readonly TimeProvider timeProvider;

    /// <summary>Creates the SQLite HTTPS certificate store.</summary>
    public SqliteHttpsCertificateStore(
        IDbContextFactory<BelteRiaDbContext> contextFactory,
        ISecretProtector protector,
        TimeProvider? timeProvider = null)
    {
        this.contextFactory = contextFactory;
        this.protector = protector;
        // Falls back to the system clock; the timestamps it supplies decide which row LoadAsync
        // picks when both keys have rows.
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public async Task<StoredCertificate?> LoadAsync(CancellationToken cancellationToken = default)
    {
        await using BelteRiaDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entities = await context.Secrets
            .AsNoTracking()
            .Where(entity => entity.Key == SecretKey || entity.Key == ReferenceSecretKey)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (entities.Count == 0)
        {
            return null;
        }

        // If a copy row was updated before a reference row, the reference is returned, and vice
        // versa.
        ProtectedSecret entity = entities.OrderByDescending(entity => entity.UpdatedAtUtc).First();
        byte[] value = protector.Unprotect(entity.ProtectedValue);
        // Reference rows hold UTF-8 thumbprint text, so they are decoded to a string; copy rows
        // pass the unprotected bytes through as they are.
        return entity.Key == ReferenceSecretKey
            ? StoredCertificate.FromStoreReference(Encoding.UTF8.GetString(value), entity.Origin)
            : StoredCertificate.FromCopy(value, entity.Origin);
    }

    /// <inheritdoc />
    public async Task SaveAsync(StoredCertificate certificate, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        string key;
        string obsolete;
        byte[] plain;
        // Each branch picks the key to write and the key of the other form, which is deleted after
        // the save.
        if (certificate.IsStoreReference)
        {
            plain = Encoding.UTF8.GetBytes(certificate.StoreThumbprint);
            key = ReferenceSecretKey;
            obsolete = SecretKey;
        }
        else
        {
            // A certificate that is not a reference and has no PKCS#12 bytes is rejected before
            // any database work.
            plain = certificate.Pkcs12
                ?? throw new ArgumentException(
                    "The certificate to store carries neither a copy nor a reference.",
                    nameof(certificate));
            key = SecretKey;
            obsolete = ReferenceSecretKey;
        }
        // Rejects both an empty thumbprint and an empty blob, so nothing is written for either.
        if (plain.Length == 0)
        {
            throw new ArgumentException("The certificate to store is empty.", nameof(certificate));
        }

        // The time is read and the bytes are protected before the context opens, so a protection
        // failure leaves the database unchanged.
        DateTimeOffset now = timeProvider.GetUtcNow();
        string protectedValue = protector.Protect(plain);

        await using BelteRiaDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // SingleOrDefaultAsync throws if more than one row has this key.
        ProtectedSecret? existing = await context.Secrets
            .SingleOrDefaultAsync(entity => entity.Key == key, cancellationToken)
            .ConfigureAwait(false);
        if (existing is null)
        {
            context.Secrets.Add(new ProtectedSecret
            {
                Key = key,
                ProtectedValue = protectedValue,
                Origin = certificate.Origin,
                CreatedAtUtc = now,
                UpdatedAtUtc = now,
            });
        }
        else
        {
            existing.ProtectedValue = protectedValue;
            existing.Origin = certificate.Origin;
            existing.UpdatedAtUtc = now;
        }
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // ExecuteDeleteAsync runs as its own statement after the save has committed; if it fails,
        // both rows stay and LoadAsync returns the newer one.
        await context.Secrets
            .Where(entity => entity.Key == obsolete)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
