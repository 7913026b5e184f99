using BelteRia.Domain.Authorization;

namespace BelteRia.Domain.Resources;

/// <summary>
/// Everything a published resource carries — what it is, the names it is published under, and
/// the principals allowed onto it — in the encrypted SQLite document store. One authority:
/// there is no second copy of these decisions to disagree with the first one.
/// </summary>
public interface IPublishedResourceStore
{
    /// <returns>The resource, or null if no admin published a resource with that id.</returns>
    Task<PublishedResource?> FindAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Every resource, newest first, with no listing cap: this is ground truth, not a
    /// page.</summary>
    Task<IReadOnlyList<PublishedResource>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The allow-rules of one resource only; AllGrantsAsync reads every resource's rules in one
    /// call.
    /// </summary>
    Task<IReadOnlyList<ResourceGrant>> GrantsOfAsync(Guid resourceId, CancellationToken cancellationToken = default);

    /// <summary>Every allow-rule topology replication carries to a stood-by node, in one read.</summary>
    Task<IReadOnlyList<ResourceGrant>> AllGrantsAsync(CancellationToken cancellationToken = default);

    /// <summary>Creates the resource, or replaces what the same id describes if it already
    /// exists — an upsert, not a rename of an existing row.</summary>
    Task SaveAsync(PublishedResource resource, CancellationToken cancellationToken = default);

    /// <summary>
    /// Grants and revokes are keyed by resource id and principal SID.
    /// </summary>
    Task GrantAsync(ResourceGrant grant, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the grant for this principal on this resource, leaving the resource itself in place.
    /// </summary>
    Task RevokeAsync(Guid resourceId, string principalSid, CancellationToken cancellationToken = default);

    /// <summary>Deleting a resource removes its grants with it: a grant pointing at a resource
    /// that no longer exists decides nothing.</summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}

/// <summary>
/// Persisted as numbers: inserting a member ahead of Application would change the kind stored
/// resources read back as.
/// </summary>
public enum ResourceKind
{
    Desktop = 0,
    Application = 1,
}
