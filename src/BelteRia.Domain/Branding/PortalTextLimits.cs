namespace BelteRia.Domain.Branding;

/// <summary>
/// How long each branding text may be, in one place so the edit form and the page that renders
/// it cannot disagree.
///
/// <para>Every field the portal shows is bounded: an unbounded field is how a settings page
/// becomes a vehicle for an enormous header or a text that pushes the login form off the screen.
/// The Legal Notice is the one long field in the page, so it keeps the long bound.</para>
/// </summary>
public static class PortalTextLimits
{
    /// <summary>
    /// Bounds are in characters. The form and the rendering page must both read these constants, or
    /// they disagree.
    /// </summary>
    public const int CustomerName = 80;

    public const int PageTitle = 120;

    public const int WelcomeText = 300;

    /// <summary>
    /// The one long field: 2,000 against 300 or less for every other text.
    /// </summary>
    public const int LegalNotice = 2_000;

    public const int FooterText = 300;

    public const int SupportInfo = 300;
}
