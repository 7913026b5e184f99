// Stands in for WindowsPrincipalLookup (PrincipalResolver: LookupAccountName, LookupAccountSid):
// looks the users and groups of the stand-in account database up by name and by SID.
using BelteRia.Service.Admin;
using BelteRia.Windows.Security;

namespace BelteRia.Stubs.WindowsHost;

internal sealed class StandInPrincipalLookup(StandInAccountDatabase database) : IPrincipalLookup
{
    /// <summary>Resolves <c>name</c>, <c>.\name</c> or <c>DOMAIN\name</c>.</summary>
    public ResolvedPrincipal? Resolve(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var typed = name.Trim();
        var separator = typed.IndexOf('\\');
        var domain = separator < 0 ? null : typed[..separator];
        var account = typed[(separator + 1)..];
        return Find((entryDomain, entryName, _) => StandInAccountDatabase.Names(domain, account, entryDomain, entryName));
    }

    public ResolvedPrincipal? Describe(string sid) =>
        Find((_, _, entrySid) => string.Equals(entrySid, sid, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only accounts.json entries resolve, so Everyone, which LookupAccountName resolves, gives
    /// null here.
    /// </summary>
    private ResolvedPrincipal? Find(Func<string, string, string, bool> matches)
    {
        var accounts = database.Current;
        return accounts.Users
            .Where(user => matches(user.Domain, user.Name, user.Sid))
            .Select(user => Principal(user.Domain, user.Name, user.Sid, PrincipalKind.User))
            .Concat(accounts.Groups
                .Where(group => matches(group.Domain, group.Name, group.Sid))
                .Select(group => Principal(group.Domain, group.Name, group.Sid, PrincipalKind.Group)))
            .FirstOrDefault();
    }

    private static ResolvedPrincipal Principal(string domain, string name, string sid, PrincipalKind kind) =>
        new(sid, $"{domain}\\{name}", kind, IsUsableForAuthorization: true);
}
