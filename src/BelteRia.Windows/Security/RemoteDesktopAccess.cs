using System.ComponentModel;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace BelteRia.Windows.Security;

/// <summary>
/// Gives and takes an account's remote logon through the built-in Remote Desktop Users group,
/// after checking the machine's logon-right policy.
/// </summary>
[SupportedOSPlatform("windows")]
public static class RemoteDesktopAccess {
    private const string AllowRight = "SeRemoteInteractiveLogonRight";
    private const string DenyRight = "SeDenyRemoteInteractiveLogonRight";

    /// <summary>BUILTIN\Remote Desktop Users (S-1-5-32-555), whatever its local name.</summary>
    private static SecurityIdentifier RemoteDesktopUsers => new(WellKnownSidType.BuiltinRemoteDesktopUsersSid, domainSid: null);

    /// <summary>
    /// Makes the account able to log on remotely by adding it to Remote Desktop Users. Nothing is
    /// changed when policy denies it remote logon.
    /// </summary>
    /// <exception cref="Win32Exception">The policy or the group could not be read or changed.</exception>
    public static RemoteDesktopAccessResult Ensure(SecurityIdentifier principal) {
        ArgumentNullException.ThrowIfNull(principal);

        SecurityIdentifier group = RemoteDesktopUsers;
        string groupName = LocalName(group);

        // A deny right beats any allow. It is checked on the account, on the group it would join,
        // and on the two groups every signed-in account belongs to.
        IReadOnlySet<SecurityIdentifier> denied = LsaPolicy.AccountsWithRight(DenyRight);
        SecurityIdentifier[] deniable = [
            principal,
            group,
            new SecurityIdentifier(WellKnownSidType.WorldSid, domainSid: null),
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, domainSid: null),
        ];
        if (deniable.Any(denied.Contains)) {
            return new RemoteDesktopAccessResult {
                Outcome = RemoteDesktopAccessOutcome.Denied,
                GroupName = groupName,
                Detail = $"The account, or a group it belongs to, is listed in \"Deny log on through Remote Desktop Services\" ({DenyRight}) on this machine.",
            };
        }

        bool added = LocalGroups.AddMember(groupName, principal);

        // Membership helps only if the group holds the logon right; an account holding it itself
        // needs no group.
        IReadOnlySet<SecurityIdentifier> allowed = LsaPolicy.AccountsWithRight(AllowRight);
        if (!allowed.Contains(group) && !allowed.Contains(principal)) {
            return new RemoteDesktopAccessResult {
                Outcome = RemoteDesktopAccessOutcome.GroupIneffective,
                AddedToGroup = added,
                GroupName = groupName,
                Detail = $"\"{groupName}\" is not listed in \"Allow log on through Remote Desktop Services\" ({AllowRight}) on this machine. Add it to that policy, then grant again.",
            };
        }

        return new RemoteDesktopAccessResult {
            Outcome = added ? RemoteDesktopAccessOutcome.Added : RemoteDesktopAccessOutcome.AlreadyAllowed,
            AddedToGroup = added,
            GroupName = groupName,
        };
    }

    /// <summary>
    /// Removes the account from Remote Desktop Users.
    /// </summary>
    /// <returns><c>true</c> if it was removed; <c>false</c> if it was not a member.</returns>
    /// <exception cref="Win32Exception">The group could not be changed.</exception>
    public static bool Revoke(SecurityIdentifier principal) {
        ArgumentNullException.ThrowIfNull(principal);

        return LocalGroups.RemoveMember(LocalName(RemoteDesktopUsers), principal);
    }

    /// <summary>
    /// The group's name in this machine's language, without its "BUILTIN\" prefix.
    /// </summary>
    private static string LocalName(SecurityIdentifier group) {
        string qualified = ((NTAccount)group.Translate(typeof(NTAccount))).Value;
        int separator = qualified.LastIndexOf('\\');
        return separator < 0 ? qualified : qualified[(separator + 1)..];
    }
}
