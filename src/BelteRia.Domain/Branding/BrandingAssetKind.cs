namespace BelteRia.Domain.Branding;

/// <summary>Which picture of the portal an asset is.</summary>
public enum BrandingAssetKind
{
    /// <summary>
    /// Persisted as numbers: renumbering a member would make stored assets read back as the wrong
    /// kind.
    /// </summary>
    Logo = 0,
    Background = 1,
    Favicon = 2,
}
