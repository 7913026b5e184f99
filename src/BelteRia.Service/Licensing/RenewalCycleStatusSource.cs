using BelteRia.Licensing.State;

namespace BelteRia.Service.Licensing;

/// <summary>
/// The licence status read through the renewal cycle: reconstructed from stored state, with no network call.
/// </summary>
public sealed class RenewalCycleStatusSource : ILicenseStatusSource
{
    private readonly LicensingRenewalCycle renewal;

    public RenewalCycleStatusSource(LicensingRenewalCycle renewal)
    {
        ArgumentNullException.ThrowIfNull(renewal);

        this.renewal = renewal;
    }

    public Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default) =>
        this.renewal.GetStatusAsync(cancellationToken);
}
