using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using BelteRia.AdminConsole.Localization;
using BelteRia.AdminConsole.Mvvm;
using BelteRia.AdminConsole.Services;
using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.ViewModels;

/// <summary>
/// The service certificate page: shows the certificate the service presents and lets the manager
/// import one, generate a self-signed one or pick one from the Windows certificate store.
/// </summary>
public sealed class CertificateViewModel : PageViewModel
{
    /// <summary>
    /// The dialog is injected rather than opened here, so the import flow can run without a real
    /// window.
    /// </summary>
    private readonly IFilePicker picker;
    private readonly IConfirmation confirmation;
    private StoreCertificateRow? selectedFromStore;
    private string subject = string.Empty;
    private string issuer = string.Empty;
    private string thumbprint = string.Empty;
    private bool usesStoreReference;
    private DateTimeOffset? validFrom;
    private DateTimeOffset? validUntil;
    private bool selfSigned;
    private bool loaded;

    /// <summary>
    /// The certificates the service found in the Windows certificate store.
    /// </summary>
    public ObservableCollection<StoreCertificateRow> StoreCertificates { get; } = new();

    public CertificateViewModel(IAdminGateway gateway, IFilePicker picker, IConfirmation confirmation)
        : base(gateway)
    {
        this.picker = picker;
        this.confirmation = confirmation;
        RefreshCommand = new AsyncCommand(RefreshAsync);
        ImportCommand = new AsyncCommand(ImportAsync);
        GenerateCommand = new AsyncCommand(GenerateAsync);
        LoadStoreCommand = new AsyncCommand(LoadStoreAsync);
        // The predicate is read again only when SelectedFromStore raises CanExecuteChanged, so a
        // row whose IsUsable changes in place leaves the button stale until the selection moves.
        UseStoreCommand = new AsyncCommand(UseStoreAsync, () => SelectedFromStore is { IsUsable: true });
    }

    public override string Title => Strings.Get("nav.certificate");

    public AsyncCommand RefreshCommand { get; }

    public AsyncCommand ImportCommand { get; }

    public AsyncCommand GenerateCommand { get; }

    public AsyncCommand LoadStoreCommand { get; }

    public AsyncCommand UseStoreCommand { get; }

    /// <summary>
    /// The store certificate the manager has highlighted, if any.
    /// </summary>
    public StoreCertificateRow? SelectedFromStore
    {
        get => selectedFromStore;
        set
        {
            if (Set(ref selectedFromStore, value))
            {
                UseStoreCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// True once a store scan came back with nothing in it.
    /// </summary>
    public bool IsStoreEmpty { get; private set; }

    /// <summary>
    /// Whether the service uses a certificate from the Windows store rather than its own PKCS#12.
    /// </summary>
    public bool UsesStoreReference
    {
        get => usesStoreReference;
        private set
        {
            if (Set(ref usesStoreReference, value))
            {
                Raise(nameof(StoreReferenceWarning));
            }
        }
    }

    /// <summary>
    /// The notice shown beside a store-backed certificate; empty otherwise.
    /// </summary>
    public string StoreReferenceWarning =>
        usesStoreReference ? Strings.Get("certificate.storeReferenceWarning") : string.Empty;

    public string Subject
    {
        get => subject;
        private set => Set(ref subject, value);
    }

    public string Issuer
    {
        get => issuer;
        private set => Set(ref issuer, value);
    }

    public string Thumbprint
    {
        get => thumbprint;
        private set => Set(ref thumbprint, value);
    }

    public string ValidFrom => Local(validFrom);

    public string ValidUntil => Local(validUntil);

    public bool IsSelfSigned
    {
        get => selfSigned;
        private set
        {
            if (Set(ref selfSigned, value))
            {
                Raise(nameof(SelfSignedWarning));
                Raise(nameof(HasSelfSignedWarning));
            }
        }
    }

    /// <summary>
    /// The warning shown only when the certificate is self-signed.
    /// </summary>
    public string SelfSignedWarning => selfSigned ? Strings.Get("certificate.selfSignedWarning") : string.Empty;

    /// <summary>Whether the warning is visible, so the page can collapse white space when it is not.</summary>
    public bool HasSelfSignedWarning => selfSigned && loaded;

    public override async Task RefreshAsync()
    {
        // ConfigureAwait(true) keeps the continuation on the UI thread, which Apply needs because
        // it raises bound property changes.
        CertificateInfoResponse? certificate = await RunAsync(
            () => Gateway.GetCertificateAsync(default)).ConfigureAwait(true);
        if (certificate is not null)
        {
            Apply(certificate);
        }
    }

    /// <summary>
    /// Imports a PKCS#12 bundle chosen by the manager.
    /// </summary>
    private async Task ImportAsync()
    {
        string? path = picker.Pick(Strings.Get("certificate.importTitle"),
            Strings.Get("certificate.importFilter"));
        // A cancelled dialog returns null or blank, and that ends the import quietly with no
        // message.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        byte[] pkcs12;
        // Only read failures are turned into a page message; any other exception from the read
        // still propagates.
        try
        {
            pkcs12 = await File.ReadAllBytesAsync(path).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Both read failures are shown under the encoding error key, with the system message
            // as the detail.
            ShowFailure("error.invalid-encoding", exception.Message);
            return;
        }

        // The bytes are sent as read; no parsing or password check happens on this side, so a bad
        // bundle surfaces only through RunAsync.
        CertificateInfoResponse? certificate = await RunAsync(
            () => Gateway.ImportCertificateAsync(pkcs12, default)).ConfigureAwait(true);
        // A null result means RunAsync already reported the failure, so the page keeps the
        // certificate it showed before.
        if (certificate is null)
        {
            return;
        }

        Apply(certificate);
        Notify("certificate.imported");
    }

    /// <summary>
    /// Generates a fresh self-signed certificate, but only once the manager has confirmed it.
    /// </summary>
    private async Task GenerateAsync()
    {
        if (!confirmation.Confirm(Strings.Get("certificate.generateConfirm")))
        {
            return;
        }

        CertificateInfoResponse? certificate = await RunAsync(
            () => Gateway.GenerateSelfSignedCertificateAsync(null, default)).ConfigureAwait(true);
        if (certificate is null)
        {
            return;
        }

        Apply(certificate);
        Notify("certificate.generated");
    }

    /// <summary>
    /// Asks the service what sits in the Windows certificate store.
    /// </summary>
    private async Task LoadStoreAsync()
    {
        StoreCertificateListResponse? listed = await RunAsync(
            () => Gateway.ListStoreCertificatesAsync(default)).ConfigureAwait(true);
        if (listed is null)
        {
            return;
        }

        Replace(StoreCertificates, listed.Certificates.Select(certificate => new StoreCertificateRow
        {
            Certificate = certificate,
        }));
        // The old selection belongs to the replaced list, so it is cleared, and that also disables
        // the use-store command.
        SelectedFromStore = null;
        // IsStoreEmpty has a plain auto-property setter, so it has to be raised by hand just after
        // it is set.
        IsStoreEmpty = StoreCertificates.Count == 0;
        Raise(nameof(IsStoreEmpty));
    }

    /// <summary>
    /// Points the service at the highlighted store certificate instead of importing a file.
    /// </summary>
    private async Task UseStoreAsync()
    {
        // The row is captured before the await so a selection change during the call cannot
        // redirect it.
        StoreCertificateRow? target = selectedFromStore;
        if (target is null)
        {
            return;
        }

        CertificateInfoResponse? certificate = await RunAsync(
            () => Gateway.UseStoreCertificateAsync(target.Thumbprint, default)).ConfigureAwait(true);
        if (certificate is null)
        {
            return;
        }

        Apply(certificate);
        Notify("certificate.storeApplied");
    }

    private void Apply(CertificateInfoResponse certificate)
    {
        Subject = certificate.Subject;
        Issuer = certificate.Issuer;
        Thumbprint = certificate.Thumbprint;
        // The dates go straight into the fields without Set, which is why ValidFrom and ValidUntil
        // are raised at the end.
        validFrom = certificate.NotBeforeUtc;
        validUntil = certificate.NotAfterUtc;
        // loaded is set before IsSelfSigned so the HasSelfSignedWarning raised from that setter
        // already reads true.
        loaded = true;
        IsSelfSigned = certificate.IsSelfSigned;
        UsesStoreReference = certificate.IsStoreReference;

        Raise(nameof(ValidFrom));
        Raise(nameof(ValidUntil));
        // This is raised again because, when IsSelfSigned keeps its value, its setter raises
        // nothing, yet loaded may have just turned true.
        Raise(nameof(HasSelfSignedWarning));
    }

    /// <summary>
    /// A null date reads as the localised "never"; otherwise it is shown in local time with the
    /// short "g" pattern of the current culture.
    /// </summary>
    private static string Local(DateTimeOffset? instant) =>
        instant is null ? Strings.Get("common.never") : instant.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <inheritdoc />
    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        // These texts come from the culture or Strings, so a language change must raise them
        // again; Subject and Issuer come from the service and stay as they are.
        Raise(nameof(ValidFrom));
        Raise(nameof(ValidUntil));
        Raise(nameof(SelfSignedWarning));
        Raise(nameof(StoreReferenceWarning));
    }
}
