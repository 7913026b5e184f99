namespace BelteRia.Service.Authentication;

/// <summary>
/// The authority an unprefixed logon name is resolved against: the domain when the machine is
/// joined, null for the local account database.
/// </summary>
public interface IDefaultLogonAuthority
{
    string? Authority { get; }
}
