using BelteRia.Domain.Identity;

namespace BelteRia.Service.Licensing;

/// <summary>
/// Whether an account administers this machine: the service door that stays open without a licence.
/// </summary>
public interface ILocalAdministrators
{
    bool Contains(WindowsAccount account);
}
