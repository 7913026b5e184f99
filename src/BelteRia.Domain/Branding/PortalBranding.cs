namespace BelteRia.Domain.Branding;

/// <summary>The whole look of the portal: its colours, its wording and its pictures.</summary>
public sealed record PortalBranding
{
    /// <summary>
    /// The built-in look: white plus one accent, on a dark surface, with the product wording and
    /// no pictures.
    /// </summary>
    public static PortalBranding Product { get; } = new()
    {
        Primary = Parse("#FFFFFF"),
        Accent = Parse("#0A6ED1"),
        Background = Parse("#1B1F24"),
    };

    public required BrandingColor Primary { get; init; }

    public required BrandingColor Accent { get; init; }

    public required BrandingColor Background { get; init; }

    public PortalTexts Texts { get; init; } = PortalTexts.Product;

    public BrandingAsset? Logo { get; init; }

    public BrandingAsset? BackgroundImage { get; init; }

    public BrandingAsset? Favicon { get; init; }

    /// <summary>When an administrator last changed the colours or texts; null when never.</summary>
    public DateTimeOffset? UpdatedAtUtc { get; init; }

    /// <summary>True when nothing differs from <see cref="Product"/>: its colours, its wording, no pictures.</summary>
    public bool IsProductDefault =>
        Primary == Product.Primary
        && Accent == Product.Accent
        && Background == Product.Background
        && Texts with { AvailableLanguages = PortalTexts.Product.AvailableLanguages } == PortalTexts.Product
        && Texts.AvailableLanguages.Count == 0
        && Logo is null
        && BackgroundImage is null
        && Favicon is null;

    private static BrandingColor Parse(string value) =>
        BrandingColor.TryParse(value, out var color) ? color : throw new FormatException(value);
}
