/*
 * Keeps published resources and their access grants in SQLite through Entity Framework Core, with
 * every method taking a fresh context from the Context helper and disposing it before returning.
 * Reads are untracked, so returned entities are detached snapshots. SaveAsync and GrantAsync
 * upsert: they load a tracked row by key, then either add the incoming object or copy its values
 * onto that row. RevokeAsync and DeleteAsync issue bulk deletes straight to the database, with no
 * change tracking involved.
 */
using BelteRia.Domain.Authorization;
using BelteRia.Domain.Resources;
using BelteRia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BelteRia.Infrastructure.Resources;

/// <summary>
/// The published inventory in SQLite, for the console's Resources and Access pages.
/// </summary>
/// <remarks>
/// Every method opens its own context, so concurrent calls never share one connection.
/// </remarks>
public sealed class SqlitePublishedResourceStore(IDbContextFactory<BelteRiaDbContext> contextFactory)
    : IPublishedResourceStore
{
    /// <summary>
    /// SingleOrDefaultAsync yields null when no resource has this id, and throws if more than one
    /// row matches.
    /// </summary>
    public async Task<PublishedResource?> FindAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var context = await Context(cancellationToken).ConfigureAwait(false);
        return await context.Resources.AsNoTracking()
            .SingleOrDefaultAsync(resource => resource.Id == id, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PublishedResource>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await Context(cancellationToken).ConfigureAwait(false);
        // Sorted by Name; an empty table gives an empty list.
        return await context.Resources.AsNoTracking().OrderBy(resource => resource.Name)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ResourceGrant>> GrantsOfAsync(Guid resourceId,
        CancellationToken cancellationToken = default)
    {
        await using var context = await Context(cancellationToken).ConfigureAwait(false);
        // No ordering is applied, so rows come back in whatever order the database returns them;
        // an unknown resource id yields an empty list.
        return await context.Grants.AsNoTracking().Where(grant => grant.ResourceId == resourceId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ResourceGrant>> AllGrantsAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await Context(cancellationToken).ConfigureAwait(false);
        return await context.Grants.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveAsync(PublishedResource resource, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resource);
        // Validation runs before any context is opened, so an invalid resource never reaches the
        // database.
        resource.EnsureValid();

        await using var context = await Context(cancellationToken).ConfigureAwait(false);
        // This lookup is tracked, unlike the reads above, because SetValues below needs an
        // attached entity for its changes to be saved.
        var existing = await context.Resources.SingleOrDefaultAsync(
            candidate => candidate.Id == resource.Id, cancellationToken).ConfigureAwait(false);
        if (existing is null)
        {
            context.Resources.Add(resource);
        }
        else
        {
            // Copies the incoming values onto the tracked row, leaving the passed object
            // unattached; only properties whose values differ are marked modified.
            context.Entry(existing).CurrentValues.SetValues(resource);
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task GrantAsync(ResourceGrant grant, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(grant);
        grant.EnsureValid();

        await using var context = await Context(cancellationToken).ConfigureAwait(false);

        // A grant to a resource that does not exist would be written and then never
        // match anything - a row that implies standing access the caller believes it
        // granted. Refuse it instead.
        var resourceExists = await context.Resources.AnyAsync(
            resource => resource.Id == grant.ResourceId, cancellationToken).ConfigureAwait(false);
        if (!resourceExists)
        {
            throw new InvalidOperationException(
                $"Cannot grant access to resource {grant.ResourceId}: it does not exist.");
        }

        // A grant is identified by its resource and principal together, so granting the same
        // principal twice overwrites the earlier row instead of adding a second one.
        var existing = await context.Grants.SingleOrDefaultAsync(
            candidate => candidate.ResourceId == grant.ResourceId && candidate.PrincipalSid == grant.PrincipalSid,
            cancellationToken).ConfigureAwait(false);
        if (existing is null)
        {
            context.Grants.Add(grant);
        }
        else
        {
            context.Entry(existing).CurrentValues.SetValues(grant);
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RevokeAsync(Guid resourceId, string principalSid, CancellationToken cancellationToken = default)
    {
        // ExecuteDeleteAsync runs immediately without SaveChangesAsync; revoking a grant that does
        // not exist deletes zero rows and raises nothing.
        ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);
        await using var context = await Context(cancellationToken).ConfigureAwait(false);
        await context.Grants.Where(grant => grant.ResourceId == resourceId && grant.PrincipalSid == principalSid)
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var context = await Context(cancellationToken).ConfigureAwait(false);

        // The grants go first, so none of them outlives the resource it was given for.
        await context.Grants.Where(grant => grant.ResourceId == id).ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
        // An unknown id deletes nothing from either table and raises nothing.
        await context.Resources.Where(resource => resource.Id == id).ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The caller owns the returned context and disposes it through await using.
    /// </summary>
    private Task<BelteRiaDbContext> Context(CancellationToken cancellationToken) =>
        contextFactory.CreateDbContextAsync(cancellationToken);
}
