namespace BelteRia.Domain.Branding;

/// <summary>
/// The wording of the portal's sign-in page. A null text shows nothing; the bounds are in
/// <see cref="PortalTextLimits"/>.
/// </summary>
public sealed record PortalTexts
{
    /// <summary>The product's own wording: no texts, no domain field, the browser's language.</summary>
    public static PortalTexts Product { get; } = new();

    public string? CustomerName { get; init; }

    public string? PageTitle { get; init; }

    public string? WelcomeText { get; init; }

    public string? LegalNotice { get; init; }

    public string? FooterText { get; init; }

    public string? SupportInfo { get; init; }

    /// <summary>Whether the sign-in form shows the optional domain field.</summary>
    public bool ShowDomainField { get; init; }

    /// <summary>A supported language code, or null to follow the browser.</summary>
    public string? DefaultLanguage { get; init; }

    /// <summary>The languages the switcher offers; empty offers every supported one.</summary>
    public IReadOnlyList<string> AvailableLanguages { get; init; } = [];
}
