using System.Globalization;
using BelteRia.AdminConsole.Localization;
using BelteRia.AdminConsole.Mvvm;
using BelteRia.AdminConsole.Services;
using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.ViewModels;

/// <summary>
/// Configures file transfer between the operator workstation and the resources.
/// </summary>
public sealed class TransferViewModel : PageViewModel
{
    private bool enabled;
    private bool inUserProfile;
    private bool allowUpload = true;
    private bool allowDownload = true;
    private long maxFileBytes;
    private long maxSessionBytes;
    private int maxFilesPerSession;
    private string userFolderName = string.Empty;

    /// <summary>
    /// Creates a view model for the settings of <paramref name="gateway"/>.
    /// </summary>
    public TransferViewModel(IAdminGateway gateway)
        : base(gateway)
    {
        RefreshCommand = new AsyncCommand(RefreshAsync);
        SaveCommand = new AsyncCommand(SaveAsync);
    }

    /// <inheritdoc />
    public override string Title => Strings.Get("nav.transfer");

    /// <summary>
    /// Gets the scope explanation shown above the configuration.
    /// </summary>
    public string Scope => Strings.Get("transfer.scope");

    /// <summary>
    /// Gets or sets a value indicating whether transfer is switched on.
    /// </summary>
    public bool Enabled
    {
        get => enabled;
        set
        {
            if (Set(ref enabled, value))
            {
                // CanConfigure just mirrors Enabled and has no change notice of its own, so it
                // must be raised here.
                Raise(nameof(CanConfigure));
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether location and direction may be changed - only while transfer is on.
    /// </summary>
    public bool CanConfigure => Enabled;

    /// <summary>
    /// Gets or sets a value indicating whether files are kept in the user's profile.
    /// </summary>
    public bool InUserProfile
    {
        get => inUserProfile;
        set
        {
            if (Set(ref inUserProfile, value))
            {
                Raise(nameof(InProductData));
                Raise(nameof(LocationExplanation));
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether files are kept in the product's data folder.
    /// </summary>
    public bool InProductData
    {
        get => !inUserProfile;
        set
        {
            // Setting false is ignored: the two locations are one flag, and only choosing this
            // option (as a radio button would) moves the flag.
            if (value)
            {
                InUserProfile = false;
            }
        }
    }

    /// <summary>
    /// Gets the explanation of the difference between the two locations.
    /// </summary>
    public string LocationExplanation =>
        Strings.Get(InUserProfile ? "transfer.location.profile.hint" : "transfer.location.product.hint");

    /// <summary>
    /// Gets the per-user folder name shown beside the location, so the operator knows which folder the profile holds the files in.
    /// </summary>
    public string UserFolderName
    {
        get => userFolderName;
        private set => Set(ref userFolderName, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether files may be sent to the server.
    /// </summary>
    public bool AllowUpload
    {
        get => allowUpload;
        set => Set(ref allowUpload, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether files may be fetched from the server.
    /// </summary>
    public bool AllowDownload
    {
        get => allowDownload;
        set => Set(ref allowDownload, value);
    }

    /// <summary>
    /// Gets the quota limits as shown read-only, in megabytes so the operator reads one number.
    /// </summary>
    public string Limits => string.Format(
        CultureInfo.CurrentCulture,
        Strings.Get("transfer.limits"),
        Megabytes(maxFileBytes),
        Megabytes(maxSessionBytes),
        maxFilesPerSession);

    /// <summary>
    /// Gets the command that reloads the configuration.
    /// </summary>
    public AsyncCommand RefreshCommand { get; }

    /// <summary>
    /// Gets the command that persists the configuration.
    /// </summary>
    public AsyncCommand SaveCommand { get; }

    /// <inheritdoc />
    public override async Task RefreshAsync()
    {
        var settings = await RunAsync(() => Gateway.GetTransferSettingsAsync()).ConfigureAwait(true);
        if (settings is null)
        {
            return;
        }

        Apply(settings);
    }

    /// <inheritdoc />
    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        Raise(nameof(Scope));
        Raise(nameof(Limits));
        Raise(nameof(LocationExplanation));
    }

    private async Task SaveAsync()
    {
        // Only the switch, location and directions are sent; quotas and the folder name are
        // read-only here and come back in the response.
        var result = await RunAsync(() => Gateway.SetTransferSettingsAsync(new SetTransferSettingsRequest
        {
            Enabled = Enabled,
            Location = InUserProfile ? "UserProfile" : "ProductData",
            AllowUpload = AllowUpload,
            AllowDownload = AllowDownload,
        })).ConfigureAwait(true);
        if (result is null)
        {
            return;
        }

        Apply(result);
        // The server's answer is applied instead of the values sent, so the page shows what was
        // actually stored.
        Notify("transfer.saved");
    }

    private void Apply(TransferSettingsResponse settings)
    {
        Enabled = settings.Enabled;
        // Any location other than the exact ordinal "UserProfile", including null, is treated as
        // the product's data folder.
        InUserProfile = string.Equals(settings.Location, "UserProfile", StringComparison.Ordinal);
        AllowUpload = settings.AllowUpload;
        AllowDownload = settings.AllowDownload;
        UserFolderName = settings.UserFolderName;
        maxFileBytes = settings.MaxFileBytes;
        maxSessionBytes = settings.MaxSessionBytes;
        maxFilesPerSession = settings.MaxFilesPerSession;
        // The quota fields are plain, so Limits is raised by hand; CanConfigure is raised again
        // even though Enabled may not have changed.
        Raise(nameof(Limits));
        Raise(nameof(CanConfigure));
    }

    /// <summary>
    /// The format shows at most one decimal and drops a trailing zero; 0 bytes shows as 0.
    /// </summary>
    private static string Megabytes(long bytes) =>
        (bytes / 1048576.0).ToString("0.#", CultureInfo.CurrentCulture);
}
