using BelteRia.Licensing.State;

namespace BelteRia.Service.Licensing;

/// <summary>
/// The licence status as it stands, read from stored state.
/// </summary>
public interface ILicenseStatusSource
{
    Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default);
}
