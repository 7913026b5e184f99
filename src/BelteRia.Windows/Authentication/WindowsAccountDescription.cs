using System.Runtime.Versioning;
using System.Security.Principal;
using BelteRia.Domain.Identity;

namespace BelteRia.Windows.Authentication;

/// <summary>
/// Describes an authenticated Windows identity as a <see cref="WindowsAccount"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsAccountDescription {
    /// <summary>
    /// The account behind the identity: its SID, <c>DOMAIN\name</c> split into its parts, and its
    /// own and its groups' SIDs.
    /// </summary>
    /// <returns>Null for no identity, an unauthenticated one, or one without a user SID.</returns>
    public static WindowsAccount? Describe(WindowsIdentity? identity) {
        if (identity is null || !identity.IsAuthenticated || identity.User is not { } user) {
            return null;
        }

        string name = identity.Name;
        int separator = name.IndexOf('\\');

        // Groups leaves out deny-only groups and the logon session, which grant nothing.
        IEnumerable<string> groups = identity.Groups?.OfType<SecurityIdentifier>().Select(sid => sid.Value) ?? [];

        return new WindowsAccount {
            Sid = user.Value,
            DomainName = separator < 0 ? string.Empty : name[..separator],
            SamAccountName = separator < 0 ? name : name[(separator + 1)..],
            SecurityIdentifiers = new HashSet<string>(groups.Prepend(user.Value)),
        };
    }
}
