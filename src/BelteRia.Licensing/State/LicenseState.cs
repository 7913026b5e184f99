/*
 * Lists the eight effective licence states; NotActivated, as value zero, is the default.
 */
namespace BelteRia.Licensing.State;

/// <summary>The effective licence state.</summary>
public enum LicenseState
{
    NotActivated,
    Active,
    Degraded,
    Expired,
    Suspended,
    Revoked,
    Deactivated,
    UpdateRequired,
}
