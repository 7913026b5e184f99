// Stands in for WindowsLocalAdministrators: an account is a local administrator when its SIDs
// hold BUILTIN\Administrators, as the stand-in account database gives them at sign-in.
using BelteRia.Domain.Identity;
using BelteRia.Service.Licensing;

namespace BelteRia.Stubs.WindowsHost;

internal sealed class StandInLocalAdministrators : ILocalAdministrators
{
    private const string AdministratorsSid = "S-1-5-32-544";

    public bool Contains(WindowsAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        return account.SecurityIdentifiers.Contains(AdministratorsSid);
    }
}
