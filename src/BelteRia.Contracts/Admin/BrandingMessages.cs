namespace BelteRia.Contracts.Admin;

/// <summary>Asks for the portal's branding.</summary>
public sealed record GetBrandingRequest : AdminRequest;

/// <summary>Sets the three portal colours together, each as <c>#RRGGBB</c>.</summary>
public sealed record SetBrandingColorsRequest : AdminRequest
{
    public required string Primary { get; init; }

    public required string Accent { get; init; }

    public required string Background { get; init; }
}

/// <summary>Sets the portal's wording and languages together; a null text clears it.</summary>
public sealed record SetBrandingTextsRequest : AdminRequest
{
    public string? CustomerName { get; init; }

    public string? PageTitle { get; init; }

    public string? WelcomeText { get; init; }

    public string? LegalNotice { get; init; }

    public string? FooterText { get; init; }

    public string? SupportInfo { get; init; }

    public bool ShowDomainField { get; init; }

    public string? DefaultLanguage { get; init; }

    /// <summary>The languages offered; empty offers every supported one.</summary>
    public IReadOnlyList<string> AvailableLanguages { get; init; } = [];
}

/// <summary>Replaces a portal image.</summary>
public sealed record SetBrandingAssetRequest : AdminRequest
{
    /// <summary><c>logo</c>, <c>background</c> or <c>favicon</c>.</summary>
    public required string Kind { get; init; }

    public required string ContentBase64 { get; init; }
}

/// <summary>Removes a portal image, so the product's own is shown again.</summary>
public sealed record ClearBrandingAssetRequest : AdminRequest
{
    /// <summary><c>logo</c>, <c>background</c> or <c>favicon</c>.</summary>
    public required string Kind { get; init; }
}

/// <summary>Drops all branding, returning the portal to the product identity.</summary>
public sealed record ResetBrandingRequest : AdminRequest;

/// <summary>The portal's branding as stored now.</summary>
public sealed record BrandingResponse : AdminResponse
{
    public required string Primary { get; init; }

    public required string Accent { get; init; }

    public required string Background { get; init; }

    public BrandingAssetResponse? Logo { get; init; }

    public BrandingAssetResponse? BackgroundImage { get; init; }

    public BrandingAssetResponse? Favicon { get; init; }

    public required BrandingTextsResponse Texts { get; init; }

    public bool IsProductDefault { get; init; }

    public DateTimeOffset? UpdatedAtUtc { get; init; }
}

/// <summary>One stored portal image.</summary>
public sealed record BrandingAssetResponse
{
    /// <summary><c>Logo</c>, <c>Background</c> or <c>Favicon</c>.</summary>
    public required string Kind { get; init; }

    public required string ContentType { get; init; }

    public required int Width { get; init; }

    public required int Height { get; init; }

    public required int ByteCount { get; init; }

    public required DateTimeOffset UpdatedAtUtc { get; init; }
}

/// <summary>The portal's wording and languages.</summary>
public sealed record BrandingTextsResponse
{
    public string? CustomerName { get; init; }

    public string? PageTitle { get; init; }

    public string? WelcomeText { get; init; }

    public string? LegalNotice { get; init; }

    public string? FooterText { get; init; }

    public string? SupportInfo { get; init; }

    public bool ShowDomainField { get; init; }

    public string? DefaultLanguage { get; init; }

    /// <summary>The languages offered; empty offers every supported one.</summary>
    public required IReadOnlyList<string> AvailableLanguages { get; init; }

    /// <summary>The languages the portal can display.</summary>
    public required IReadOnlyList<string> SupportedLanguages { get; init; }
}
