/*
 * Keeps one installation identity in a single database row with Id 1, and each call opens its own
 * context from the factory. LoadAsync reads that row without tracking and decodes the stored
 * public key from strict base64url, which must give exactly 32 bytes. If the text does not decode,
 * LoadAsync throws instead of returning a partial identity. SaveAsync inserts the row or
 * overwrites all four fields of the existing one. It encodes the public key the same way, so
 * LoadAsync can read back what SaveAsync wrote. The private key is stored as the protected bytes
 * the identity already carries.
 */
using BelteRia.Infrastructure.Persistence;
using BelteRia.Licensing.Protocol;
using Microsoft.EntityFrameworkCore;

namespace BelteRia.Infrastructure.Licensing;

/// <summary>
/// Persists installation identities in the SQLite licensing database.
/// </summary>
public sealed class SqliteInstallationIdentityStore : IInstallationIdentityStore
{
    /// <summary>
    /// A factory rather than a shared context gives every load or save a short-lived context that
    /// is disposed when that call ends.
    /// </summary>
    private readonly IDbContextFactory<BelteRiaDbContext> contextFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="SqliteInstallationIdentityStore"/> class.
    /// </summary>
    /// <param name="contextFactory">Database context factory.</param>
    public SqliteInstallationIdentityStore(IDbContextFactory<BelteRiaDbContext> contextFactory)
    {
        this.contextFactory = contextFactory;
    }

    /// <inheritdoc />
    public async Task<InstallationIdentity?> LoadAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await this.contextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // No tracking is needed here because the row is only read and mapped into a new identity.
        var entity = await context.InstallationIdentity
            .AsNoTracking()
            .FirstOrDefaultAsync(entity => entity.Id == 1, cancellationToken)
            .ConfigureAwait(false);
        if (entity is null)
        {
            return null;
        }

        // 32 is the required decoded key length. The decoder's error text is appended to the
        // exception message so the cause stays visible.
        if (!StrictBase64Url.TryDecode(entity.PublicKeyBase64Url, 32, out var publicKey, out var error))
        {
            throw new InvalidOperationException(
                "The stored installation public key is not a valid Ed25519 key: " + error);
        }

        return new InstallationIdentity(
            entity.InstallationId,
            publicKey,
            entity.ProtectedPrivateKey,
            entity.CreatedAtUtc);
    }

    /// <inheritdoc />
    public async Task SaveAsync(
        InstallationIdentity identity,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        await using var context = await this.contextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // This query is tracked so that SaveChangesAsync detects the field assignments in the else
        // branch and writes them as an update.
        var entity = await context.InstallationIdentity
            .FirstOrDefaultAsync(entity => entity.Id == 1, cancellationToken)
            .ConfigureAwait(false);
        if (entity is null)
        {
            // The new record leaves Id at its default, the singleton id 1, which is the row
            // LoadAsync reads.
            entity = new InstallationIdentityRecord
            {
                InstallationId = identity.InstallationId,
                PublicKeyBase64Url = StrictBase64Url.Encode(identity.PublicKey.Span),
                ProtectedPrivateKey = identity.ProtectedPrivateKey,
                CreatedAtUtc = identity.CreatedAtUtc,
            };
            context.InstallationIdentity.Add(entity);
        }
        else
        {
            entity.InstallationId = identity.InstallationId;
            entity.PublicKeyBase64Url = StrictBase64Url.Encode(identity.PublicKey.Span);
            entity.ProtectedPrivateKey = identity.ProtectedPrivateKey;
            entity.CreatedAtUtc = identity.CreatedAtUtc;
        }

        // A single SaveChangesAsync call commits either the insert or the update, and the returned
        // row count is ignored.
        _ = await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
