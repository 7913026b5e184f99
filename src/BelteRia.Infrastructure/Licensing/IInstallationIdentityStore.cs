namespace BelteRia.Infrastructure.Licensing;

/// <summary>Persists the per-installation identity.</summary>
public interface IInstallationIdentityStore
{
    /// <summary>
    /// Returns the stored identity, or null when none has been saved yet (a first run).
    /// </summary>
    Task<InstallationIdentity?> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the given identity for later loads.
    /// </summary>
    Task SaveAsync(
        InstallationIdentity identity,
        CancellationToken cancellationToken = default);
}
