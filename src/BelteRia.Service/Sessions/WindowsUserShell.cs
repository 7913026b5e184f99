using BelteRia.Application.Sessions;
using BelteRia.Windows.Security;

namespace BelteRia.Service.Sessions;

/// <summary>
/// Sets and restores a user's shell through the registry of the hive, loaded or read from their own profile.
/// </summary>
public sealed class WindowsUserShell : IUserShell
{
    /// <inheritdoc/>
    public UserShellResult Read(string principalSid) => UserShell.Read(principalSid);

    /// <inheritdoc/>
    public bool ProfileExists(string principalSid) => UserProfiles.HasHive(principalSid);

    /// <inheritdoc/>
    public UserShellResult SetAgentShell(string principalSid, string agentCommandLine) =>
        UserShell.Set(principalSid, agentCommandLine);

    /// <inheritdoc/>
    public UserShellResult Restore(string principalSid, string? originalShell) =>
        UserShell.Restore(principalSid, originalShell);
}
