using BelteRia.Windows.Security;

namespace BelteRia.Service.Admin;

/// <summary>
/// Gives a principal, and takes back from it, the right to sign in over Remote Desktop.
/// </summary>
public interface IRemoteDesktopRights
{
    RemoteDesktopAccessResult Ensure(string principalSid);

    bool Revoke(string principalSid);
}
