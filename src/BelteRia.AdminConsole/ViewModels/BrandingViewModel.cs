/*
 * Holds the page's editable branding state and sends it to the admin gateway in separate groups:
 * colors, texts, single image assets and a full reset. Each action goes through RunAsync. When
 * that returns a non-null BrandingResponse, Apply overwrites every field from the response, so
 * after a successful call the page shows the server's answer rather than what was typed. Apply
 * also rebuilds the language options and makes the clear and reset commands re-check their
 * enablement, since that depends on fields Apply sets. The asset descriptions are computed on each
 * read and raised again after Apply or a language change.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using BelteRia.AdminConsole.Localization;
using BelteRia.AdminConsole.Mvvm;
using BelteRia.AdminConsole.Services;
using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.ViewModels;

/// <summary>
/// "Branding": appearance and texts of the managed host. Global only, not
/// tenant-bound. Shows the effective appearance and its source; "Reset"
/// takes the colors, assets and switches back to the product default.
/// Field edits never reach the server directly, only on "Save".
/// </summary>
public sealed class BrandingViewModel : PageViewModel
{
    private readonly IFilePicker picker;
    private readonly IConfirmation confirmation;
    /// <summary>
    /// The three asset fields are null when no custom image is set. Describe and the clear
    /// commands' can-execute checks read them, and they are only assigned inside Apply, which
    /// raises the matching notifications.
    /// </summary>
    private BrandingAssetResponse? logo;
    private BrandingAssetResponse? backgroundImage;
    private BrandingAssetResponse? favicon;
    private bool showDomainField;
    private string primary = string.Empty;
    private string accent = string.Empty;
    private string background = string.Empty;
    /// <summary>
    /// Starts true, so the reset command stays disabled until a response reports that custom
    /// branding is in effect.
    /// </summary>
    private bool isProductDefault = true;
    private string customerName = string.Empty;
    private string pageTitle = string.Empty;
    private string welcomeText = string.Empty;
    private string legalNotice = string.Empty;
    private string footerText = string.Empty;
    private string supportInfo = string.Empty;
    private string defaultLanguage = string.Empty;

    public BrandingViewModel(IAdminGateway gateway, IFilePicker picker, IConfirmation confirmation)
        : base(gateway)
    {
        this.picker = picker;
        this.confirmation = confirmation;
        RefreshCommand = new AsyncCommand(RefreshAsync);
        SaveColorsCommand = new AsyncCommand(SaveColorsAsync);
        SaveTextsCommand = new AsyncCommand(SaveTextsAsync);
        // The kind strings "logo", "background" and "favicon" are passed to the gateway unchanged,
        // and the clear commands below use the same three values.
        UploadLogoCommand = new AsyncCommand(() => UploadAsync("logo"));
        UploadBackgroundCommand = new AsyncCommand(() => UploadAsync("background"));
        UploadFaviconCommand = new AsyncCommand(() => UploadAsync("favicon"));
        // These can-execute delegates read plain fields that change without a property setter.
        // Apply must therefore call RaiseCanExecuteChanged, or the buttons keep their old enabled
        // state.
        ClearLogoCommand = new AsyncCommand(() => ClearAsync("logo"), () => logo is not null);
        ClearBackgroundCommand = new AsyncCommand(() => ClearAsync("background"), () => backgroundImage is not null);
        ClearFaviconCommand = new AsyncCommand(() => ClearAsync("favicon"), () => favicon is not null);
        ResetCommand = new AsyncCommand(ResetAsync, () => !isProductDefault);
    }

    /// <summary>
    /// Filled by Apply from the supported languages. Each option's IsOffered tick is read back by
    /// SaveTextsAsync.
    /// </summary>
    public ObservableCollection<LanguageOption> Languages { get; } = [];

    public override string Title => Strings.Get("nav.branding");

    /// <summary>Explains that branding is global and not bound to the tenant.</summary>
    public string Scope => Strings.Get("branding.scope");

    public AsyncCommand RefreshCommand { get; }

    public AsyncCommand SaveColorsCommand { get; }

    public AsyncCommand SaveTextsCommand { get; }

    public AsyncCommand UploadLogoCommand { get; }

    public AsyncCommand UploadBackgroundCommand { get; }

    public AsyncCommand UploadFaviconCommand { get; }

    public AsyncCommand ClearLogoCommand { get; }

    public AsyncCommand ClearBackgroundCommand { get; }

    public AsyncCommand ClearFaviconCommand { get; }

    public string CustomerName
    {
        get => customerName;
        set => Set(ref customerName, value);
    }

    public string PageTitle
    {
        get => pageTitle;
        set => Set(ref pageTitle, value);
    }

    public string WelcomeText
    {
        get => welcomeText;
        set => Set(ref welcomeText, value);
    }

    public string LegalNotice
    {
        get => legalNotice;
        set => Set(ref legalNotice, value);
    }

    public string FooterText
    {
        get => footerText;
        set => Set(ref footerText, value);
    }

    public string SupportInfo
    {
        get => supportInfo;
        set => Set(ref supportInfo, value);
    }

    public bool ShowDomainField
    {
        get => showDomainField;
        set => Set(ref showDomainField, value);
    }

    public string DefaultLanguage
    {
        get => defaultLanguage;
        set => Set(ref defaultLanguage, value);
    }

    /// <summary>
    /// Has no backing field, so a change is only announced through the explicit Raise calls in
    /// Apply and OnLanguageChanged.
    /// </summary>
    public string FaviconDescription => Describe(favicon);

    public AsyncCommand ResetCommand { get; }

    public string Primary
    {
        get => primary;
        set => Set(ref primary, value);
    }

    public string Accent
    {
        get => accent;
        set => Set(ref accent, value);
    }

    public string Background
    {
        get => background;
        set => Set(ref background, value);
    }

    /// <summary>True while the product defaults are in effect (source "product").</summary>
    public bool IsProductDefault
    {
        get => isProductDefault;
        private set
        {
            // The reset command is re-queried when Set reports a change, because its can-execute
            // reads this field.
            if (Set(ref isProductDefault, value))
            {
                ResetCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string LogoDescription => Describe(logo);

    public string BackgroundDescription => Describe(backgroundImage);

    public override async Task RefreshAsync()
    {
        // A null result leaves every field as it was.
        BrandingResponse? branding = await RunAsync(() => Gateway.GetBrandingAsync());
        if (branding is not null)
        {
            Apply(branding);
        }
    }

    private async Task SaveColorsAsync()
    {
        // The color strings are sent exactly as typed, without the trimming applied to the texts.
        BrandingResponse? branding = await RunAsync(() => Gateway.SetBrandingColorsAsync(Primary, Accent, Background));
        if (branding is not null)
        {
            Apply(branding);
            Notify("branding.saved");
        }
    }

    private async Task UploadAsync(string kind)
    {
        // A cancelled or blank pick returns before any file read or gateway call.
        string? path = picker.Pick(Strings.Get("branding.pickTitle"), Strings.Get("branding.pickFilter"));
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        byte[] content;
        try
        {
            // The whole file is read into memory. No size or format check happens here, and the
            // bytes go to the gateway as read.
            content = await File.ReadAllBytesAsync(path);
        }
        catch (IOException ex)
        {
            // "Not encoded / not valid" is its own error path: the UI shows the
            // local technical text and leaves the server untouched.
            ShowFailure("error.invalid-encoding", ex.Message);
            return;
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access-denied errors are reported the same way as I/O errors. Any other exception
            // type is not caught here.
            ShowFailure("error.invalid-encoding", ex.Message);
            return;
        }

        BrandingResponse? branding = await RunAsync(() => Gateway.SetBrandingAssetAsync(kind, content));
        if (branding is not null)
        {
            Apply(branding);
            Notify("branding.uploaded");
        }
    }

    private async Task ClearAsync(string kind)
    {
        BrandingResponse? branding = await RunAsync(() => Gateway.ClearBrandingAssetAsync(kind));
        if (branding is not null)
        {
            Apply(branding);
            Notify("branding.cleared");
        }
    }

    private async Task ResetAsync()
    {
        // Declining the confirmation ends without any gateway call.
        if (!confirmation.Confirm(Strings.Get("branding.resetConfirm")))
        {
            return;
        }

        BrandingResponse? branding = await RunAsync(() => Gateway.ResetBrandingAsync());
        if (branding is not null)
        {
            Apply(branding);
            Notify("branding.reset");
        }
    }

    private async Task SaveTextsAsync()
    {
        // Blank texts are sent as null and all others are trimmed. For example, with supported de,
        // en and fr and only de and en ticked, AvailableLanguages is ["de","en"]. With all three
        // ticked, or with no options at all (All is true on an empty list), it is an empty list.
        var request = new SetBrandingTextsRequest
        {
            CustomerName = NullIfBlank(customerName),
            PageTitle = NullIfBlank(pageTitle),
            WelcomeText = NullIfBlank(welcomeText),
            LegalNotice = NullIfBlank(legalNotice),
            FooterText = NullIfBlank(footerText),
            SupportInfo = NullIfBlank(supportInfo),
            ShowDomainField = showDomainField,
            DefaultLanguage = NullIfBlank(defaultLanguage),
            // Only relevant when specific languages are offered: if all are
            // ticked, "no restriction" (empty list) is saved.
            AvailableLanguages = Languages.All(option => option.IsOffered)
                ? []
                : [.. Languages.Where(option => option.IsOffered).Select(option => option.Code)],
        };
        BrandingResponse? branding = await RunAsync(() => Gateway.SetBrandingTextsAsync(request));
        if (branding is not null)
        {
            Apply(branding);
            Notify("branding.textsSaved");
        }
    }

    /// <summary>
    /// "  Hello " becomes "Hello", while "" and "   " become null.
    /// </summary>
    private static string? NullIfBlank(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Null texts from the server become empty strings, so the bound fields never hold null. An
    /// empty AvailableLanguages list ticks every supported language, which mirrors the save rule
    /// where all-ticked is sent as empty. With offered ["en"] and supported [de, en], only en is
    /// ticked. The match is ordinal, so "EN" would not tick "en".
    /// </summary>
    private void Apply(BrandingResponse branding)
    {
        Primary = branding.Primary;
        Accent = branding.Accent;
        Background = branding.Background;
        logo = branding.Logo;
        backgroundImage = branding.BackgroundImage;
        favicon = branding.Favicon;
        CustomerName = branding.Texts.CustomerName ?? string.Empty;
        PageTitle = branding.Texts.PageTitle ?? string.Empty;
        WelcomeText = branding.Texts.WelcomeText ?? string.Empty;
        LegalNotice = branding.Texts.LegalNotice ?? string.Empty;
        FooterText = branding.Texts.FooterText ?? string.Empty;
        SupportInfo = branding.Texts.SupportInfo ?? string.Empty;
        ShowDomainField = branding.Texts.ShowDomainField;
        DefaultLanguage = branding.Texts.DefaultLanguage ?? string.Empty;
        IReadOnlyList<string> offered = branding.Texts.AvailableLanguages;
        Replace(Languages, branding.Texts.SupportedLanguages.Select(code => new LanguageOption
        {
            Code = code,
            IsOffered = offered.Count == 0
                || offered.Contains(code, StringComparer.Ordinal),
        }));
        // Going through the private setter re-queries ResetCommand. The clear commands need the
        // explicit calls below because their fields were assigned directly.
        IsProductDefault = branding.IsProductDefault;
        ClearLogoCommand.RaiseCanExecuteChanged();
        ClearBackgroundCommand.RaiseCanExecuteChanged();
        ClearFaviconCommand.RaiseCanExecuteChanged();
        Raise(nameof(LogoDescription));
        Raise(nameof(BackgroundDescription));
        Raise(nameof(FaviconDescription));
    }

    /// <summary>
    /// Format arguments are width, height, size in units of 1024 bytes, and the update time
    /// converted to local time. The time uses the current culture's short date-and-time pattern
    /// "g". A null asset shows the product-default text instead.
    /// </summary>
    private static string Describe(BrandingAssetResponse? asset) =>
        asset is null
            ? Strings.Get("branding.usingProduct")
            : string.Format(
                CultureInfo.CurrentCulture,
                Strings.Get("branding.assetDescription"),
                asset.Width,
                asset.Height,
                asset.ByteCount / 1024,
                asset.UpdatedAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));

    /// <inheritdoc />
    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        // Scope and the three descriptions call Strings.Get on each read, so raising them makes
        // bound views fetch the text in the new language.
        Raise(nameof(Scope));
        Raise(nameof(LogoDescription));
        Raise(nameof(BackgroundDescription));
        Raise(nameof(FaviconDescription));
    }
}
