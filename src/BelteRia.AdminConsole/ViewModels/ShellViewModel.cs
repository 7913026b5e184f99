using System.Collections.ObjectModel;
using BelteRia.AdminConsole.Localization;
using BelteRia.AdminConsole.Mvvm;
using BelteRia.AdminConsole.Services;

namespace BelteRia.AdminConsole.ViewModels;

/// <summary>
/// The root view model: the navigation of the pages and the page the operator is on.
/// </summary>
public sealed class ShellViewModel : Observable, IDisposable
{
    private PageViewModel? current;
    private bool disposed;

    /// <summary>
    /// Creates the shell with one view model per page.
    /// </summary>
    /// <param name="gateway">The gateway every page talks through.</param>
    /// <param name="confirmation">Asks the operator's consent before destructive changes.</param>
    /// <param name="picker">Chooses a file for the pages that need one.</param>
    public ShellViewModel(IAdminGateway gateway, IConfirmation confirmation, IFilePicker picker)
    {
        Status = new StatusViewModel(gateway);
        Resources = new ResourcesViewModel(gateway, confirmation);
        Sessions = new SessionsViewModel(gateway, confirmation);
        Certificate = new CertificateViewModel(gateway, picker, confirmation);
        Licensing = new LicensingViewModel(gateway);
        Audit = new AuditViewModel(gateway);
        Branding = new BrandingViewModel(gateway, picker, confirmation);
        Transfer = new TransferViewModel(gateway);
        SecondFactor = new SecondFactorViewModel(gateway, confirmation);
        PrintAgents = new PrintAgentsViewModel(gateway, confirmation);

        // This order is the navigation order; Audit is built before Branding but listed last.
        Pages = [Status, Resources, Sessions, Certificate, Licensing, Branding, Transfer, SecondFactor, PrintAgents, Audit];
        ToggleLanguageCommand = new AsyncCommand(ToggleLanguageAsync);

        // Strings is static and outlives this shell, so the handler is removed in Dispose to let
        // the shell be collected.
        Strings.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Gets the window title.
    /// </summary>
    public string Title => Strings.Get("app.title");

    /// <summary>
    /// Gets the label of the language switch.
    /// </summary>
    public string LanguageSwitchLabel => Strings.Get("language.switch");

    /// <summary>
    /// Gets the pages in navigation order.
    /// </summary>
    public ObservableCollection<PageViewModel> Pages { get; }

    /// <summary>
    /// Gets the status page.
    /// </summary>
    public StatusViewModel Status { get; }

    /// <summary>
    /// Gets the resources page.
    /// </summary>
    public ResourcesViewModel Resources { get; }

    /// <summary>
    /// Gets the sessions page.
    /// </summary>
    public SessionsViewModel Sessions { get; }

    /// <summary>
    /// Gets the certificate page.
    /// </summary>
    public CertificateViewModel Certificate { get; }

    /// <summary>
    /// Gets the licensing page.
    /// </summary>
    public LicensingViewModel Licensing { get; }

    /// <summary>
    /// Gets the audit page.
    /// </summary>
    public AuditViewModel Audit { get; }

    /// <summary>
    /// Gets the branding page.
    /// </summary>
    public BrandingViewModel Branding { get; }

    /// <summary>
    /// Gets the file transfer page.
    /// </summary>
    public TransferViewModel Transfer { get; }

    /// <summary>
    /// Gets the second factor page.
    /// </summary>
    public SecondFactorViewModel SecondFactor { get; }

    /// <summary>
    /// Gets the print agents page.
    /// </summary>
    public PrintAgentsViewModel PrintAgents { get; }

    /// <summary>
    /// Gets the command switching the interface language.
    /// </summary>
    public AsyncCommand ToggleLanguageCommand { get; }

    /// <summary>
    /// Gets or sets the page the operator is on.
    /// </summary>
    public PageViewModel? Current
    {
        get => current;
        set
        {
            if (!Set(ref current, value))
            {
                return;
            }

            // Entering a page loads it, so the operator always sees the page's state
            // rather than what it held when last visited. The load runs unawaited
            // because it belongs to the selection, not to whoever made it.
            if (current is not null)
            {
                // Only the latest load is kept; switching pages quickly replaces LastLoad without
                // waiting for the earlier one, which still runs to completion.
                LastLoad = current.RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Gets the task of the most recent page load, so that it can be awaited.
    /// </summary>
    /// <remarks>
    /// Selecting a page starts its load rather than waiting for it; a caller that
    /// cares about the ordering can await the load that selection started instead
    /// of duplicating it.
    /// </remarks>
    public Task LastLoad { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Shows the first page, loading it.
    /// </summary>
    public Task StartAsync()
    {
        // Setting Current starts the load, so StartAsync returns that task instead of calling
        // RefreshAsync a second time. If Status is already current, no new load starts and the
        // last one is returned.
        Current = Status;
        return LastLoad;
    }

    private Task ToggleLanguageAsync()
    {
        // Only the language is switched here; pages and this shell refresh their texts through
        // LanguageChanged.
        Strings.Toggle();
        return Task.CompletedTask;
    }

    private void OnLanguageChanged(object? sender, EventArgs args)
    {
        // The shell's own texts come from Strings and must be raised as well as each page's.
        Raise(nameof(Title));
        Raise(nameof(LanguageSwitchLabel));
        foreach (var page in Pages)
        {
            page.OnLanguageChanged();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose may be called more than once; only the first call unsubscribes.
        if (disposed)
        {
            return;
        }

        disposed = true;
        Strings.LanguageChanged -= OnLanguageChanged;
    }
}
