namespace BelteRia.Licensing.State;

/// <summary>What a signed refusal decides. The names are persisted: do not rename.</summary>
public enum LicenseOverrideKind
{
    Unknown,
    Suspended,
    Revoked,
    Deactivated,
    Expired,
    UpdateRequired,
}
