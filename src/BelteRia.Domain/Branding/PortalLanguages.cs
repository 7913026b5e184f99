namespace BelteRia.Domain.Branding;

/// <summary>
/// The languages the thin-client portal has a literal string catalogue
/// (<c>BelteRia.Client.Presentation.PortalStrings</c>) and a button-label
/// set (<c>BelteRia.Client.Branding.ConnectButtonLabels</c>) for. The
/// portal's language switcher offers exactly these, and an operator's custom
/// language pack may only override the text of these languages — anything
/// else would have nowhere to render. Kept here, beside
/// <see cref="BrandingLanguagePack"/>, because the admin surface that
/// authors the packs must agree, by construction, with which codes the
/// portal actually shows.
/// </summary>
public static class PortalLanguages
{
    /// <summary>The supported languages, in switcher order.</summary>
    public static IReadOnlyList<string> Supported { get; } = ["pt", "en", "es"];

    /// <summary>True when <paramref name="code"/> is one of
    /// <see cref="Supported"/>, ignoring case and surrounding whitespace.</summary>
    public static bool IsSupported(string? code) =>
        code is not null && Supported.Contains(code.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>The canonical lowercase form of a supported code, or
    /// <c>null</c> when <paramref name="code"/> is not supported — the
    /// admin surface's single gate for "is this a language the portal can
    /// render?".</summary>
    public static string? Normalize(string? code) =>
        IsSupported(code) ? code!.Trim().ToLowerInvariant() : null;
}
