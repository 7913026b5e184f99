using System.Security.Principal;
using BelteRia.Domain.Identity;
using BelteRia.Windows.Security;

namespace BelteRia.Service.Licensing;

/// <summary>
///     Tells whether an account is a local administrator by asking Windows
///     itself, in two ways.
///
///     <para>
///     First the account's own security identifiers are checked for the
///     built-in administrators group's well-known SID. Failing that, the
///     group's local name is resolved from that SID, whatever the machine's
///     language, and its membership is looked up.
///     </para>
/// </summary>
public sealed class WindowsLocalAdministrators : ILocalAdministrators
{
    private readonly ILogger<WindowsLocalAdministrators> logger;

    public WindowsLocalAdministrators(ILogger<WindowsLocalAdministrators> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        this.logger = logger;
    }

    public bool Contains(WindowsAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        // Without a SID there is no account to look up, so it counts as not an administrator.
        if (string.IsNullOrWhiteSpace(account.Sid))
        {
            return false;
        }

        var administratorsGroup = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, domainSid: null);

        // The token's own group SIDs answer most cases without asking Windows for a name lookup.
        if (account.SecurityIdentifiers.Contains(administratorsGroup.Value))
        {
            return true;
        }

        try
        {
            // The group's name differs by language, so it comes from the well-known SID. The
            // prefix before the last backslash is dropped, e.g. "BUILTIN\Administrators" gives
            // "Administrators".
            var qualifiedName = (NTAccount)administratorsGroup.Translate(typeof(NTAccount));
            var separator     = qualifiedName.Value.LastIndexOf('\\');
            var groupName     = separator < 0 ? qualifiedName.Value : qualifiedName.Value[(separator + 1)..];

            return LocalGroups.IsMember(groupName, new SecurityIdentifier(account.Sid!));
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(
                ex,
                "Could not determine whether {AccountSid} is a local administrator, "
                + "and its logon token does not carry the administrators group either. "
                + "Treating it as not one, which keeps the unlicensed service door shut.",
                account.Sid);

            return false;
        }
    }
}
