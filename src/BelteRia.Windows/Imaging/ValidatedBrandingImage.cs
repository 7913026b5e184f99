using BelteRia.Domain.Branding;

namespace BelteRia.Windows.Imaging;

/// <summary>
/// A branding image that passed validation: the re-encoded PNG and its description.
/// </summary>
public sealed record ValidatedBrandingImage
{
    /// <summary>Kind, media type, size, byte count and hash of <see cref="Content"/>.</summary>
    public required BrandingAsset Asset { get; init; }

    /// <summary>The re-encoded PNG, which is what gets stored and served.</summary>
    public required byte[] Content { get; init; }
}
