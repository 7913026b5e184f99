namespace BelteRia.Infrastructure.Persistence;

/// <summary>
/// Durably revoked signing key ids.
/// </summary>
public sealed class LicensingRevokedKeyRecord
{
    /// <summary>
    /// Key id strings are stored as given; a revoked id stays listed with no removal date.
    /// </summary>
    public required string KeyId { get; set; }
}
