using System.Collections.ObjectModel;
using BelteRia.AdminConsole.Localization;
using BelteRia.AdminConsole.Mvvm;
using BelteRia.AdminConsole.Services;
using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.ViewModels;

/// <summary>
/// The connected sessions of a server, whichever node each one is attached to.
/// </summary>
/// <remarks>
/// The operator may only end the sessions the server can act on; sessions of a
/// cluster member arrive in view-only rows carrying the member's name.
/// </remarks>
public sealed class SessionsViewModel : PageViewModel
{
    private readonly IConfirmation confirmation;
    private SessionRow? selected;

    /// <summary>
    /// Creates a view model for the sessions of <paramref name="gateway"/>.
    /// </summary>
    public SessionsViewModel(IAdminGateway gateway, IConfirmation confirmation)
        : base(gateway)
    {
        this.confirmation = confirmation;
        RefreshCommand = new AsyncCommand(RefreshAsync);
        // Both commands share one rule: only a row the server can act on may be disconnected or
        // ended, so a member's view-only row leaves both disabled.
        DisconnectCommand = new AsyncCommand(DisconnectAsync, () => selected?.CanDisconnect == true);
        EndCommand = new AsyncCommand(EndAsync, () => selected?.CanDisconnect == true);
    }

    /// <summary>
    /// Gets the sessions as listed by the server.
    /// </summary>
    public ObservableCollection<SessionRow> Sessions { get; } = [];

    /// <inheritdoc />
    public override string Title => Strings.Get("nav.sessions");

    /// <summary>
    /// Gets the command reloading the session list.
    /// </summary>
    public AsyncCommand RefreshCommand { get; }

    /// <summary>
    /// Gets the command disconnecting the selected session.
    /// </summary>
    public AsyncCommand DisconnectCommand { get; }

    /// <summary>
    /// Gets the command ending the selected session.
    /// </summary>
    public AsyncCommand EndCommand { get; }

    /// <summary>
    /// Gets or sets the session the operator selected.
    /// </summary>
    public SessionRow? Selected
    {
        get => selected;
        set
        {
            // The commands read the selection in their can-execute check, so they must be told
            // whenever it changes; an unchanged selection raises nothing.
            if (Set(ref selected, value))
            {
                DisconnectCommand.RaiseCanExecuteChanged();
                EndCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether there are no sessions, for the empty state.
    /// </summary>
    public bool IsEmpty => Sessions.Count == 0;

    /// <summary>
    /// Gets a value indicating whether the Node column is shown - only while some
    /// row names a node.
    /// </summary>
    public bool ShowNode => Sessions.Any(static row => row.Node.Length > 0);

    /// <summary>
    /// Gets a value indicating whether the listing carries a session this server
    /// cannot be asked to end.
    /// </summary>
    public bool HasRemoteSessions => Sessions.Any(static row => !row.CanDisconnect);

    /// <summary>
    /// Gets the notice shown above the grid, empty while every row is manageable.
    /// </summary>
    public string RemoteNotice => HasRemoteSessions ? Strings.Get("sessions.remoteNotice") : string.Empty;

    /// <inheritdoc />
    public override async Task RefreshAsync()
    {
        // A null response means the call failed (RunAsync is taken to surface that itself), and
        // the old list is kept as it was rather than emptied.
        var response = await RunAsync(() => Gateway.ListSessionsAsync()).ConfigureAwait(true);
        if (response is null)
        {
            return;
        }

        // Rows are rebuilt on every refresh, so the selection is carried over by connection id
        // rather than by reference; a session that has gone leaves nothing selected.
        var previous = selected?.ConnectionId;
        Replace(Sessions, response.Sessions.Select(static session => new SessionRow { Session = session }));
        Selected = previous is null ? null : Sessions.FirstOrDefault(row => row.ConnectionId == previous);
        // These properties are computed from Sessions and have no setter of their own, so they
        // must be raised after the list is replaced.
        Raise(nameof(IsEmpty));
        Raise(nameof(ShowNode));
        Raise(nameof(HasRemoteSessions));
        Raise(nameof(RemoteNotice));
    }

    private Task DisconnectAsync() => ActOnSelectedAsync("sessions.disconnectConfirm", Gateway.DisconnectSessionAsync);

    private Task EndAsync() => ActOnSelectedAsync("sessions.endConfirm", Gateway.EndSessionAsync);

    private async Task ActOnSelectedAsync(
        string confirmationKey,
        Func<string, CancellationToken, Task<AdminResult<AdminAcknowledgedResponse>>> operation)
    {
        // The selection is captured once, so a refresh that replaces it during the confirmation
        // cannot redirect the action to another session.
        var target = selected;
        if (target is null)
        {
            return;
        }

        if (!confirmation.Confirm(Strings.Get(confirmationKey)))
        {
            return;
        }

        await RunAsync(() => operation(target.ConnectionId, default)).ConfigureAwait(true);
        // The list is reloaded even when the operation returned nothing, so the grid shows what
        // the server now holds.
        await RefreshAsync().ConfigureAwait(true);
    }
}
