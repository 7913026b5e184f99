namespace BelteRia.Infrastructure.Persistence;

/// <summary>
/// The single branding row. Id is always 1.
/// </summary>
public sealed class BrandingRecord
{
    /// <summary>
    /// The singleton id; every singleton row in this store uses 1 as its key.
    /// </summary>
    public const int SingletonId = 1;

    /// <summary>
    /// Defaults to the singleton id, so a new record saved without setting Id lands on the one
    /// branding row.
    /// </summary>
    public int Id { get; set; } = SingletonId;

    // Two-colour brand (white + one accent) plus a dark-surface background so
    // the branded login and chrome are fully derived from the admin's accent.
    public required string PrimaryColor { get; set; }
    public required string AccentColor { get; set; }
    public required string BackgroundColor { get; set; }

    /// <summary>
    /// Each optional text is null when unset; the login page shows nothing for it.
    /// </summary>
    public string? CustomerName { get; set; }
    public string? PageTitle { get; set; }
    public string? WelcomeText { get; set; }
    public string? LegalNotice { get; set; }

    // Footer text; null = no footer.
    public string? FooterText { get; set; }
    public string? SupportInfo { get; set; }

    /// <summary>
    /// A plain bool, so it defaults to false: the domain field is hidden until an admin turns it
    /// on.
    /// </summary>
    public bool ShowDomainField { get; set; }
    public string? DefaultLanguage { get; set; }
    // CSV of language codes for the login switcher.
    public string? AvailableLanguages { get; set; }
    public required DateTimeOffset UpdatedAtUtc { get; set; }
}
