using System.Collections.ObjectModel;
using System.Globalization;
using BelteRia.AdminConsole.Localization;
using BelteRia.AdminConsole.Mvvm;
using BelteRia.AdminConsole.Services;
using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.ViewModels;

/// <summary>
/// One print agent with its display strings, so no binding calls back into the ViewModel while
/// the list is on screen.
/// </summary>
public sealed class PrintAgentRow
{
    public required PrintAgentResponse Agent { get; init; }

    public string Machine => Agent.MachineName;

    /// <summary>
    /// Revoked wins over connected, and an agent with no last-seen time counts as never connected,
    /// not offline.
    /// </summary>
    public string State => Strings.Get(
        Agent.Revoked
            ? "printAgents.state.revoked"
            : Agent.IsConnected
                ? "printAgents.state.connected"
                : Agent.LastSeenAtUtc is null
                    ? "printAgents.state.neverConnected"
                    : "printAgents.state.offline");

    /// <summary>
    /// The printer count is shown only while connected; otherwise a dash stands in, because the
    /// count could be stale.
    /// </summary>
    public string Printers => Agent.IsConnected
        ? Agent.PrinterCount.ToString(CultureInfo.CurrentCulture)
        : "—";

    public string EnrolledAt => Agent.EnrolledAtUtc.ToLocalTime()
        .ToString("g", CultureInfo.CurrentCulture);

    public string LastSeen => Agent.LastSeenAtUtc is null
        ? Strings.Get("common.never")
        : Agent.LastSeenAtUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// The SID of whoever enrolled the agent.
    /// </summary>
    public string EnrolledBy => Agent.EnrolledBySid;

    public string Id => Agent.Id;
}

/// <summary>
/// The print services currently enrolled with this deployment, their connection state, and the
/// two operations the manager can take on the fleet: issue an enrolment code and revoke a row.
/// </summary>
public sealed class PrintAgentsViewModel : PageViewModel
{
    private readonly IConfirmation confirmation;
    private PrintAgentRow? selected;
    private string? issuedCode;
    private int issuedCodeMinutes;

    public PrintAgentsViewModel(IAdminGateway gateway, IConfirmation confirmation) : base(gateway)
    {
        this.confirmation = confirmation;
        RefreshCommand = new AsyncCommand(RefreshAsync);
        IssueCodeCommand = new AsyncCommand(IssueCodeAsync);
        RevokeCommand = new AsyncCommand(
            RevokeAsync,
            () => selected is { Agent.Revoked: false });
    }

    public override string Title => Strings.Get("nav.printAgents");

    public ObservableCollection<PrintAgentRow> Agents { get; } = new();

    public AsyncCommand RefreshCommand { get; }

    public AsyncCommand IssueCodeCommand { get; }

    public AsyncCommand RevokeCommand { get; }

    public PrintAgentRow? Selected
    {
        get => selected;
        set
        {
            if (Set(ref selected, value))
            {
                RevokeCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsEmpty => Agents.Count == 0;

    /// <summary>The code the manager reads to the machine being enrolled; empty until one is issued.</summary>
    public string IssuedCode => issuedCode ?? string.Empty;

    public bool HasIssuedCode => issuedCode is not null;

    public string IssuedCodeHint =>
        issuedCode is null
            ? string.Empty
            : string.Format(
                CultureInfo.CurrentCulture,
                Strings.Get("printAgents.codeHint"),
                issuedCodeMinutes);

    /// <inheritdoc />
    public override void OnLanguageChanged()
    {
        // The rows are rebuilt so their wording follows the new language, and the hint built
        // around the minutes a code runs for is raised again for the same reason.
        base.OnLanguageChanged();
        Raise(nameof(IssuedCodeHint));
        // The rows are rebuilt from the same responses with no service call, because their strings
        // are worked out when bound.
        Replace(Agents, Agents.Select(row => new PrintAgentRow { Agent = row.Agent }).ToList());
        // Rebuilding makes new row objects, so the old selection would point at a row no longer in
        // the list.
        Selected = null;
    }

    public override async Task RefreshAsync()
    {
        PrintAgentListResponse? listed = await RunAsync(
            () => Gateway.ListPrintAgentsAsync(default)).ConfigureAwait(true);
        if (listed is null)
        {
            return;
        }

        // The selection is matched back by Id after the rows are replaced; if that agent is gone,
        // the selection becomes null.
        string? previous = selected?.Id;
        Replace(Agents, listed.Agents.Select(agent => new PrintAgentRow { Agent = agent }));
        Selected = previous is null ? null : Agents.FirstOrDefault(row => row.Id == previous);
        Raise(nameof(IsEmpty));
    }

    /// <summary>
    /// Asks the service for an enrolment code for a new print agent.
    /// </summary>
    private async Task IssueCodeAsync()
    {
        PrintAgentCodeResponse? code = await RunAsync(
            () => Gateway.IssuePrintAgentCodeAsync(default)).ConfigureAwait(true);
        if (code is null)
        {
            return;
        }

        issuedCode = code.Code;
        // Only the minutes are stored, so the hint shows the length of validity and not a
        // countdown or an expiry time.
        issuedCodeMinutes = code.MinutesValid;
        Raise(nameof(IssuedCode));
        Raise(nameof(HasIssuedCode));
        Raise(nameof(IssuedCodeHint));
    }

    private async Task RevokeAsync()
    {
        PrintAgentRow? target = selected;
        if (target is null)
        {
            return;
        }

        // The confirmation names the machine, because "revoke the selected row" is the one piece
        // of information a manager reading a destructive-looking dialog would want.
        if (!confirmation.Confirm(string.Format(
                CultureInfo.CurrentCulture,
                Strings.Get("printAgents.revokeConfirm"),
                target.Machine)))
        {
            return;
        }

        AdminAcknowledgedResponse? acknowledged = await RunAsync(
            () => Gateway.RevokePrintAgentAsync(target.Id, default)).ConfigureAwait(true);

        // The list is refreshed whether or not the revoke succeeded, so the rows show the
        // service's state either way.
        await RefreshAsync().ConfigureAwait(true);
        if (acknowledged is not null)
        {
            Notify("printAgents.revoked");
        }
    }
}
