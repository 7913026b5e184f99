namespace BelteRia.Licensing.Persistence;

/// <summary>Loads and saves the device-local <see cref="LicensingState"/>.</summary>
public interface ILicensingStateStore
{
    /// <summary>The saved state, or <see cref="LicensingState.Initial"/> when none was saved.</summary>
    Task<LicensingState> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>Replaces the saved state.</summary>
    Task SaveAsync(LicensingState state, CancellationToken cancellationToken = default);
}
