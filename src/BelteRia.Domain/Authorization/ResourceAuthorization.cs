using BelteRia.Domain.Identity;
using BelteRia.Domain.Resources;

namespace BelteRia.Domain.Authorization;

/// <summary>
/// The access rule — a pure function from "which signed-in Windows
/// account" and "which resource" to "allowed, and which principal let
/// them in", or "denied, and why". Deliberately free of any directory or
/// storage access: whether an account is in the directory at all, and
/// therefore whether its <see cref="WindowsAccount.SecurityIdentifiers"/>
/// are present, is decided at federation and account-resolution time —
/// this rule only decides what the already-resolved account holds.
/// </summary>
public static class ResourceAuthorization
{
    /// <summary>
    /// May <paramref name="account"/> use <paramref name="resource"/>,
    /// given every grant the deployment holds? Allowed when the resource
    /// is enabled and at least one of its grants names a principal the
    /// account belongs to directly; never allowed by a grant on a
    /// different resource, however many the account holds. The grant that
    /// matched is reported as the witness, so a check run from telemetry
    /// or an audit row records who actually let the person in.
    /// </summary>
    public static AuthorizationDecision Decide(
        WindowsAccount account,
        PublishedResource resource,
        IEnumerable<ResourceGrant> grants)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(resource);
        ArgumentNullException.ThrowIfNull(grants);

        // Checked before any grant so a switched-off resource reports DeniedResourceDisabled even
        // when grants would allow it.
        if (!resource.IsEnabled)
        {
            return AuthorizationDecision.Deny(AuthorizationOutcome.DeniedResourceDisabled);
        }

        var principals = account.SecurityIdentifiers;
        foreach (var grant in grants)
        {
            // A grant counts only for this exact resource and only when its principal is one the
            // account holds directly; blank principal identifiers never match, even if the account
            // somehow carries one.
            if (grant.ResourceId == resource.Id
                && !string.IsNullOrWhiteSpace(grant.PrincipalSid)
                && principals.Contains(grant.PrincipalSid))
            {
                // The first matching grant in enumeration order is the witness, so with several
                // matches the reported principal depends on grant order.
                return AuthorizationDecision.Allow(grant.PrincipalSid);
            }
        }

        // Also the result when the grant sequence is empty.
        return AuthorizationDecision.Deny(AuthorizationOutcome.DeniedNoGrant);
    }

    /// <summary>
    /// The applications <paramref name="account"/> may use — the same
    /// answer as deciding each resource, applied across a whole catalogue,
    /// ordered by name so every rendering of it lists things the same way.
    /// </summary>
    public static IReadOnlyList<PublishedResource> Catalogue(
        WindowsAccount account,
        IEnumerable<PublishedResource> resources,
        IEnumerable<ResourceGrant> grants)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(grants);

        // Materialises the grants once so Decide, called per resource, does not re-enumerate a
        // lazy or single-pass sequence; an existing read-only collection is reused as is.
        var allGrants = grants as IReadOnlyCollection<ResourceGrant> ?? [.. grants];

        return
        [
            .. resources
                .Where(resource => Decide(account, resource, allGrants).IsAllowed)
                .OrderBy(resource => resource.Name, StringComparer.CurrentCultureIgnoreCase)
        ];
    }
}
