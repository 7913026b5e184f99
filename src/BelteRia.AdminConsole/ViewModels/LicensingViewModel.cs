/*
 * Holds the licence status the service last reported and exposes it as display text for the
 * licensing page. Refresh, renew and activate each fetch a status and pass it to Apply, which
 * copies every field and raises change notifications for the properties built from them. Refresh
 * then also fetches service information for the cluster notice, but only after the status call
 * succeeded. Display strings are resolved through Strings each time they are read, so a language
 * change only has to raise the affected properties again.
 */
using System.Globalization;
using BelteRia.AdminConsole.Localization;
using BelteRia.AdminConsole.Mvvm;
using BelteRia.AdminConsole.Services;
using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.ViewModels;

/// <summary>
/// What the licence service currently says about admitting sessions, with the way to enter an
/// activation code and to renew now instead of waiting for the scheduled renewal.
/// </summary>
public sealed class LicensingViewModel : PageViewModel
{
    /// <summary>
    /// Text the manager types; ActivateCommand can run only while it holds something other than
    /// white space.
    /// </summary>
    private string activationCode = string.Empty;
    private string state = string.Empty;
    private bool admitsNewSessions;
    private string? managerReason;
    private DateTimeOffset? effectiveTimeUtc;
    private string continuity = string.Empty;
    private ulong? allocatedConcurrentUsers;
    private string? installationId;
    private string environment = string.Empty;
    private string clusterRole = string.Empty;
    private string? controlNodeAddress;
    /// <summary>
    /// False until the first Apply, which keeps State and Continuity empty and CanActivate true
    /// before any status has arrived.
    /// </summary>
    private bool loaded;

    public LicensingViewModel(IAdminGateway gateway) : base(gateway)
    {
        RefreshCommand = new AsyncCommand(RefreshAsync);
        RenewCommand = new AsyncCommand(RenewAsync);
        // The predicate reads the field directly, so the ActivationCode setter has to raise
        // CanExecuteChanged or the button would keep its old enabled state.
        ActivateCommand = new AsyncCommand(ActivateAsync, () => !string.IsNullOrWhiteSpace(activationCode));
    }

    public override string Title => Strings.Get("nav.licensing");

    public AsyncCommand RefreshCommand { get; }

    public AsyncCommand RenewCommand { get; }

    public AsyncCommand ActivateCommand { get; }

    public string ActivationCode
    {
        get => activationCode;
        set
        {
            if (Set(ref activationCode, value))
            {
                ActivateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Whether an activation would be meaningful: it is the only way out of NotActivated, and a
    /// running service is normally already activated.
    /// </summary>
    public bool CanActivate => !loaded || string.Equals(state, "NotActivated", StringComparison.Ordinal);

    /// <summary>
    /// The key is built from the raw state, for example "NotActivated" becomes
    /// "licensing.state.NotActivated".
    /// </summary>
    public string State => loaded ? Strings.Get("licensing.state." + state) : string.Empty;

    public bool AdmitsNewSessions => admitsNewSessions;

    public string AdmitsNewSessionsLabel =>
        Strings.Get(admitsNewSessions ? "licensing.admits.yes" : "licensing.admits.no");

    public string ManagerReason => managerReason ?? string.Empty;

    public bool HasManagerReason => !string.IsNullOrEmpty(managerReason);

    /// <summary>
    /// A missing effective time shows the localized "never" wording instead of a date.
    /// </summary>
    public string EffectiveTime =>
        effectiveTimeUtc is null
            ? Strings.Get("common.never")
            : effectiveTimeUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    public string Continuity => loaded ? Strings.Get("licensing.continuity." + continuity) : string.Empty;

    /// <summary>
    /// The warning shown while the licence continuity is broken.
    /// </summary>
    public string ContinuityWarning =>
        string.Equals(continuity, "Broken", StringComparison.Ordinal)
            ? Strings.Get("licensing.continuityWarning")
            : string.Empty;

    /// <summary>
    /// Also requires loaded, so nothing is shown before a status arrives even though continuity
    /// starts empty.
    /// </summary>
    public bool HasContinuityWarning =>
        loaded && string.Equals(continuity, "Broken", StringComparison.Ordinal);

    /// <summary>
    /// A null allocation is shown as a dash rather than zero.
    /// </summary>
    public string AllocatedConcurrentUsers =>
        allocatedConcurrentUsers?.ToString(CultureInfo.CurrentCulture) ?? "—";

    public string InstallationId => installationId ?? "—";

    public string Environment => environment;

    /// <summary>
    /// A notice about this node's cluster role: an access node names the control node its licence
    /// state depends on, when that address is known, and a control node gets its own notice.
    /// </summary>
    public string ClusterNotice =>
        clusterRole switch
        {
            "AccessNode" when !string.IsNullOrWhiteSpace(controlNodeAddress) =>
                string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.Get("licensing.clusterNotice"),
                    controlNodeAddress),
            "AccessNode" => Strings.Get("licensing.clusterNoticeNoAddress"),
            "ControlNode" => Strings.Get("licensing.controlNodeNotice"),
            _ => string.Empty,
        };

    /// <summary>
    /// Follows the notice text, for example an unknown or empty role yields an empty notice and
    /// false.
    /// </summary>
    public bool HasClusterNotice => ClusterNotice.Length > 0;

    public override async Task RefreshAsync()
    {
        LicenseStatusResponse? status = await RunAsync(
            () => Gateway.GetLicenseStatusAsync(default)).ConfigureAwait(true);
        if (status is null)
        {
            return;
        }

        Apply(status);

        // Reached only when the status call succeeded; if this second call fails, the cluster role
        // and address from the previous refresh stay in place.
        ServiceInfoResponse? service = await RunAsync(
            () => Gateway.GetServiceInfoAsync(default)).ConfigureAwait(true);
        if (service is not null)
        {
            // Kept out of Apply, so renewing or activating leaves the cluster notice as the last
            // refresh set it.
            clusterRole = service.ClusterRole;
            controlNodeAddress = service.ControlNodeAddress;
            Raise(nameof(ClusterNotice));
            Raise(nameof(HasClusterNotice));
        }
    }

    private async Task RenewAsync()
    {
        LicenseStatusResponse? status = await RunAsync(
            () => Gateway.RenewLicenseNowAsync(default)).ConfigureAwait(true);
        if (status is null)
        {
            return;
        }

        Apply(status);
        // When the service made no network call the renewal was not due yet, and the message says
        // that instead of claiming a renewal.
        Notify(status.AttemptedNetworkCall ? "licensing.renewed" : "licensing.notDueYet");
    }

    private async Task ActivateAsync()
    {
        // Trimmed before sending, so input such as "   " becomes empty and no request is made.
        string code = activationCode.Trim();
        if (code.Length == 0)
        {
            return;
        }

        LicenseStatusResponse? status = await RunAsync(
            () => Gateway.ActivateLicenseAsync(code, default)).ConfigureAwait(true);
        if (status is null)
        {
            return;
        }

        Apply(status);

        // A code that did not verify leaves the deployment exactly where it was, and the wording
        // has to say so rather than claiming an activation that did not happen.
        if (!string.Equals(status.State, "NotActivated", StringComparison.Ordinal))
        {
            // Cleared through the property so ActivateCommand is re-evaluated and disabled again.
            ActivationCode = string.Empty;
            Notify("licensing.activated");
        }
        else
        {
            Notify("licensing.activationRefused");
        }
    }

    /// <summary>
    /// Overwrites every status field at once, so no value from an older response can sit beside a
    /// newer one.
    /// </summary>
    private void Apply(LicenseStatusResponse status)
    {
        state = status.State;
        admitsNewSessions = status.AdmitsNewSessions;
        managerReason = status.ManagerReason;
        effectiveTimeUtc = status.EffectiveTimeUtc;
        continuity = status.Continuity;
        allocatedConcurrentUsers = status.AllocatedConcurrentUsers;
        installationId = status.InstallationId;
        environment = status.Environment;
        // Set before the notifications below, so listeners read the localized state and continuity
        // instead of empty text.
        loaded = true;

        Raise(nameof(State));
        Raise(nameof(AdmitsNewSessions));
        Raise(nameof(AdmitsNewSessionsLabel));
        Raise(nameof(ManagerReason));
        Raise(nameof(HasManagerReason));
        Raise(nameof(EffectiveTime));
        Raise(nameof(Continuity));
        Raise(nameof(ContinuityWarning));
        Raise(nameof(HasContinuityWarning));
        Raise(nameof(AllocatedConcurrentUsers));
        Raise(nameof(InstallationId));
        Raise(nameof(Environment));
        // CanActivate depends on both state and loaded, so it changes here even though it has no
        // field of its own.
        Raise(nameof(CanActivate));
    }

    /// <inheritdoc />
    public override void OnLanguageChanged()
    {
        // Only properties whose text comes from Strings or the current culture are raised again;
        // the raw status fields do not change with the language.
        base.OnLanguageChanged();
        Raise(nameof(State));
        Raise(nameof(AdmitsNewSessionsLabel));
        Raise(nameof(EffectiveTime));
        Raise(nameof(Continuity));
        Raise(nameof(ContinuityWarning));
        Raise(nameof(ClusterNotice));
    }
}
