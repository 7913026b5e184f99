/*
 * Parses each SID string into a SecurityIdentifier and passes it to RemoteDesktopAccess to grant
 * or remove remote logon.
 */
using System.Runtime.Versioning;
using System.Security.Principal;

using BelteRia.Windows.Security;

namespace BelteRia.Service.Admin;

[SupportedOSPlatform("windows")]
public sealed class WindowsRemoteDesktopRights : IRemoteDesktopRights
{
    /// <summary>
    /// A malformed SID string throws here, before any rights change is attempted.
    /// </summary>
    public RemoteDesktopAccessResult Ensure(string principalSid) =>
        RemoteDesktopAccess.Ensure(new SecurityIdentifier(principalSid));

    public bool Revoke(string principalSid) =>
        RemoteDesktopAccess.Revoke(new SecurityIdentifier(principalSid));
}
