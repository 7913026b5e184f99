using BelteRia.Windows.Security;

namespace BelteRia.Service.Admin;

/// <summary>
/// Resolves account and group names to principals and back.
/// </summary>
public interface IPrincipalLookup
{
    /// <summary>Null when the name does not resolve.</summary>
    ResolvedPrincipal? Resolve(string name);

    /// <summary>Null when the SID does not resolve.</summary>
    ResolvedPrincipal? Describe(string sid);
}
