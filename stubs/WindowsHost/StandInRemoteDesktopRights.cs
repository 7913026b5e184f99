// Stands in for WindowsRemoteDesktopRights (RemoteDesktopAccess): adds users to and removes them
// from Remote Desktop Users in the stand-in account database, which has no logon-right policy,
// so the group holds the right as it does on a fresh Windows host.
using System.ComponentModel;
using BelteRia.Service.Admin;
using BelteRia.Windows.Security;

namespace BelteRia.Stubs.WindowsHost;

internal sealed class StandInRemoteDesktopRights(StandInAccountDatabase database) : IRemoteDesktopRights
{
    private const string RemoteDesktopUsersSid = "S-1-5-32-555";

    /// <summary>ERROR_NO_SUCH_MEMBER, what Windows answers for a member the group cannot take.</summary>
    private const int NoSuchMember = 1387;

    public RemoteDesktopAccessResult Ensure(string principalSid)
    {
        var (group, user) = Membership(principalSid, "add");
        var added = !user.Groups.Contains(group.Sid, StringComparer.OrdinalIgnoreCase);
        if (added)
        {
            database.Replace(user with { Groups = [.. user.Groups, group.Sid] });
        }

        return new RemoteDesktopAccessResult
        {
            Outcome = added ? RemoteDesktopAccessOutcome.Added : RemoteDesktopAccessOutcome.AlreadyAllowed,
            AddedToGroup = added,
            GroupName = group.Name,
        };
    }

    public bool Revoke(string principalSid)
    {
        var (group, user) = Membership(principalSid, "remove");
        var remaining = user.Groups.Where(sid => !string.Equals(sid, group.Sid, StringComparison.OrdinalIgnoreCase)).ToList();
        if (remaining.Count == user.Groups.Count)
        {
            return false;
        }

        database.Replace(user with { Groups = remaining });
        return true;
    }

    /// <exception cref="Win32Exception">The SID is no user of the database: its groups take users only.</exception>
    private (StandInGroup Group, StandInUser User) Membership(string principalSid, string change)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);

        var group = database.FindGroup(RemoteDesktopUsersSid)
            ?? throw new InvalidDataException($"The stand-in account database has no Remote Desktop Users group ({RemoteDesktopUsersSid}).");
        var user = database.FindUser(principalSid)
            ?? throw new Win32Exception(NoSuchMember, $"Could not {change} {principalSid} in the local group \"{group.Name}\": the stand-in account database holds no user with that SID (status {NoSuchMember}).");
        return (group, user);
    }
}
