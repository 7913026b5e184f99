using System.Security;
using System.Security.Principal;

namespace BelteRia.Windows.Security;

/// <summary>
/// Domain-join state of the local host.
/// </summary>
public enum HostJoin
{
    /// <summary>Standalone workgroup member.</summary>
    Workgroup,

    /// <summary>Member of an Active Directory domain.</summary>
    Domain,

    /// <summary>Joined to Microsoft Entra (Azure AD).</summary>
    AzureAd,
}

/// <summary>
/// Reports the host's domain-join state.
/// </summary>
public sealed record HostMembership
{
    /// <summary>Whether the host is domain-joined, Entra-joined, or standalone.</summary>
    public required HostJoin Join { get; init; }

    /// <summary>
    /// Name associated with the host's membership.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// <see cref="Name"/> when <see cref="Join"/> is <see cref="HostJoin.Domain"/>; otherwise null.
    /// </summary>
    public string? DomainName => Join == HostJoin.Domain ? Name : null;
}
