// The content of the stand-in account database (accounts.json), which stands in for the Windows
// host's local users and groups.
namespace BelteRia.Stubs.WindowsHost;

/// <summary>The users and groups of the stand-in account database.</summary>
internal sealed record StandInAccounts(IReadOnlyList<StandInUser> Users, IReadOnlyList<StandInGroup> Groups);

/// <summary>A local user: its password in plain text, and the SIDs of the groups it belongs to.</summary>
internal sealed record StandInUser(
    string Domain,
    string Name,
    string Sid,
    string Password,
    IReadOnlyList<string> Groups,
    bool Disabled = false,
    bool LockedOut = false,
    bool Expired = false);

/// <summary>A local group, such as BUILTIN\Remote Desktop Users.</summary>
internal sealed record StandInGroup(string Domain, string Name, string Sid);
