using BelteRia.Licensing.Protocol;

namespace BelteRia.Licensing.State;

/// <summary>
/// Maps a manager refusal reason to the override kind it decides.
/// </summary>
public static class SignedRefusalReasons
{
    /// <summary>
    /// THE mapping from a refusal reason's wire value to the override it decides — declared once,
    /// not restated at each call site.
    /// </summary>
    /// <remarks>
    /// A value that maps to nothing is classified as <see cref="LicenseOverrideKind.Unknown"/>.
    /// </remarks>
    public static LicenseOverrideKind Classify(string reason)
    {
        // Matching is ordinal and exact: a reason differing only in case or whitespace falls
        // through to Unknown.
        return reason switch
        {
            "account_suspended" or "subscription_suspended"
                => LicenseOverrideKind.Suspended,

            "subscription_revoked" or "installation_revoked"
                => LicenseOverrideKind.Revoked,

            "installation_deactivated"
                => LicenseOverrideKind.Deactivated,

            "subscription_expired" or "subscription_ended"
                => LicenseOverrideKind.Expired,

            "client_version_unsupported"
                => LicenseOverrideKind.UpdateRequired,

            _ => LicenseOverrideKind.Unknown,
        };
    }
}
