using BelteRia.Domain.Authorization;
using BelteRia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BelteRia.Infrastructure.Authorization;

/// <summary>
/// SQLite-backed distinction between "this account was never listed" and "this list entry was
/// removed and has not been renewed yet" — see <see cref="RemoteAccessAdjustment"/> for why that
/// distinction exists.
/// </summary>
public sealed class SqliteRemoteAccessAdjustmentStore(
    IDbContextFactory<BelteRiaDbContext> contextFactory) : IRemoteAccessAdjustmentStore
{
    private readonly IDbContextFactory<BelteRiaDbContext> contextFactory = contextFactory;

    public async Task<IReadOnlyList<RemoteAccessAdjustment>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await context.RemoteAccessAdjustments.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> ContainsAsync(string principalSid, CancellationToken cancellationToken = default)
    {
        // Lookups compare the SID exactly as given, so callers must pass it in the same form it
        // was recorded in.
        ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await context.RemoteAccessAdjustments
            .AsNoTracking()
            .AnyAsync(entry => entry.PrincipalSid == principalSid, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Only the first record for an account is kept; later calls are ignored until ForgetAsync
    /// removes it.
    /// </summary>
    public async Task RecordAsync(RemoteAccessAdjustment adjustment, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(adjustment);
        ArgumentException.ThrowIfNullOrWhiteSpace(adjustment.PrincipalSid);

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Idempotent: a second remove call for an account already carrying this marker must not
        // replace the well-list the first call recorded with an empty "snapshot".
        if (await context.RemoteAccessAdjustments.SingleOrDefaultAsync(entry => entry.PrincipalSid == adjustment.PrincipalSid, cancellationToken)
            .ConfigureAwait(false) is null)
        {
            context.RemoteAccessAdjustments.Add(adjustment);
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task ForgetAsync(string principalSid, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Deleting an account that has no marker is a no-op rather than an error.
        await context.RemoteAccessAdjustments
            .Where(entry => entry.PrincipalSid == principalSid)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
