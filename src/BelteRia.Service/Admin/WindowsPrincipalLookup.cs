/*
 * Serves principal lookups on Windows, passing name and SID resolution straight to
 * PrincipalResolver without adding any checks of its own.
 */
using System.Runtime.Versioning;
using BelteRia.Windows.Security;

namespace BelteRia.Service.Admin;

[SupportedOSPlatform("windows")]
public sealed class WindowsPrincipalLookup : IPrincipalLookup
{
    public ResolvedPrincipal? Resolve(string name) => PrincipalResolver.Resolve(name);

    public ResolvedPrincipal? Describe(string sid) => PrincipalResolver.Describe(sid);
}
