/*
 * Drives the resources page of the admin console: it lists published resources, edits or creates
 * one through an inline editor, and manages which principals are granted each resource. One server
 * listing supplies both the resources and every grant, and the grant list for the selected
 * resource is filtered locally from that cache. Actions that change data call the gateway and then
 * re-run RefreshAsync, which keeps the current selection by matching resource Id. The principal
 * box can be resolved to show who it names, but granting sends the typed name directly and does
 * not require a resolve first.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using BelteRia.AdminConsole.Localization;
using BelteRia.AdminConsole.Mvvm;
using BelteRia.AdminConsole.Services;
using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.ViewModels;

public sealed class ResourcesViewModel : PageViewModel
{
    private readonly IConfirmation confirmation;
    /// <summary>
    /// The currently chosen resource row; its value gates the edit, delete, grant and revoke
    /// commands and decides which grants are shown.
    /// </summary>
    private ResourceRow? selected;
    private GrantRow? selectedGrant;

    // Editor
    private string editorName = string.Empty;
    private string editorKind = "desktop";
    private string editorInitialProgram = string.Empty;
    private bool editorStartMaximized;
    private bool editorEnabled = true;
    /// <summary>
    /// Null while creating a new resource and set to the resource Id while editing, so SaveAsync
    /// sends a create or an update with the same request.
    /// </summary>
    private Guid? editingId;
    private bool editorOpen;

    // Grants
    private string principalName = string.Empty;
    /// <summary>
    /// The last lookup result for the typed principal; it is cleared whenever the name changes, so
    /// it never describes text the user has since edited.
    /// </summary>
    private PrincipalResponse? resolvedPrincipal;
    /// <summary>
    /// Every grant from the last listing across all resources; ShowGrantsOfSelected filters it by
    /// resource Id without calling the server again.
    /// </summary>
    private IReadOnlyList<GrantResponse> allGrants = Array.Empty<GrantResponse>();
    /// <summary>
    /// Display name of a principal that needs a first logon after being granted, paired with
    /// firstLogonResource so the warning appears only under that resource.
    /// </summary>
    private string? firstLogonPending;
    private Guid? firstLogonResource;

    public ResourcesViewModel(IAdminGateway gateway, IConfirmation confirmation)
        : base(gateway)
    {
        this.confirmation = confirmation;
        RefreshCommand = new AsyncCommand(RefreshAsync);
        NewCommand = new AsyncCommand(BeginNewAsync);
        EditCommand = new AsyncCommand(BeginEditAsync, () => selected is not null);
        SaveCommand = new AsyncCommand(SaveAsync, () => !string.IsNullOrWhiteSpace(editorName));
        CancelEditCommand = new AsyncCommand(CancelEditAsync);
        DeleteCommand = new AsyncCommand(DeleteAsync, () => selected is not null);
        ResolveCommand = new AsyncCommand(ResolveAsync, () => !string.IsNullOrWhiteSpace(principalName));
        // Granting needs a selected resource and a non-blank name but not a resolved principal.
        GrantCommand = new AsyncCommand(
            GrantAsync,
            () => selected is not null && !string.IsNullOrWhiteSpace(principalName));
        RevokeCommand = new AsyncCommand(RevokeAsync, () => selected is not null && selectedGrant is not null);
    }

    public override string Title => Strings.Get("nav.resources");

    public ObservableCollection<ResourceRow> Resources { get; } = [];

    public ObservableCollection<GrantRow> Grants { get; } = [];

    public AsyncCommand RefreshCommand { get; }

    public AsyncCommand NewCommand { get; }

    public AsyncCommand EditCommand { get; }

    public AsyncCommand SaveCommand { get; }

    public AsyncCommand CancelEditCommand { get; }

    public AsyncCommand DeleteCommand { get; }

    public AsyncCommand ResolveCommand { get; }

    public AsyncCommand GrantCommand { get; }

    public AsyncCommand RevokeCommand { get; }

    public ResourceRow? Selected
    {
        get => selected;
        set
        {
            // Set is used as a change check here, so re-selecting the same row skips the updates
            // below.
            if (!Set(ref selected, value))
            {
                return;
            }

            EditCommand.RaiseCanExecuteChanged();
            DeleteCommand.RaiseCanExecuteChanged();
            GrantCommand.RaiseCanExecuteChanged();
            RevokeCommand.RaiseCanExecuteChanged();
            // The first-logon warning depends on the selection, so its bindings must re-read when
            // the selection moves to or away from the granted resource.
            Raise(nameof(FirstLogonWarning));
            Raise(nameof(HasFirstLogonWarning));
            ShowGrantsOfSelected();
        }
    }

    public GrantRow? SelectedGrant
    {
        get => selectedGrant;
        set
        {
            if (Set(ref selectedGrant, value))
            {
                RevokeCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsEditorOpen
    {
        get => editorOpen;
        private set => Set(ref editorOpen, value);
    }

    public string EditorName
    {
        get => editorName;
        set
        {
            if (Set(ref editorName, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string EditorKind
    {
        get => editorKind;
        set => Set(ref editorKind, value);
    }

    public string EditorInitialProgram
    {
        get => editorInitialProgram;
        set => Set(ref editorInitialProgram, value);
    }

    public bool EditorStartMaximized
    {
        get => editorStartMaximized;
        set => Set(ref editorStartMaximized, value);
    }

    public bool EditorEnabled
    {
        get => editorEnabled;
        set => Set(ref editorEnabled, value);
    }

    public string PrincipalName
    {
        get => principalName;
        set
        {
            if (!Set(ref principalName, value))
            {
                return;
            }

            // Dropping the stale lookup also empties the resolved text and its warning until
            // Resolve is run again for the new name.
            resolvedPrincipal = null;
            Raise(nameof(ResolvedPrincipal));
            Raise(nameof(HasResolvedPrincipal));
            Raise(nameof(PrincipalWarning));
            Raise(nameof(HasPrincipalWarning));
            ResolveCommand.RaiseCanExecuteChanged();
            GrantCommand.RaiseCanExecuteChanged();
        }
    }

    public string ResolvedPrincipal =>
        resolvedPrincipal is null
            ? string.Empty
            : $"{resolvedPrincipal.DisplayName} — {Strings.Get("principal.kind." + resolvedPrincipal.Kind)} — {resolvedPrincipal.Sid}";

    public bool HasResolvedPrincipal => resolvedPrincipal is not null;

    /// <summary>
    /// A null principal matches no property pattern and falls to the empty case; an unusable
    /// principal is tested first, so an unusable group shows the not-usable text rather than the
    /// group warning.
    /// </summary>
    public string PrincipalWarning =>
        resolvedPrincipal switch
        {
            { IsUsableForAuthorization: false } => Strings.Get("principal.notUsable"),
            { Kind: "Group" or "WellKnownGroup" } => Strings.Get("principal.groupWarning"),
            _ => string.Empty,
        };

    public bool HasPrincipalWarning => !string.IsNullOrEmpty(PrincipalWarning);

    /// <summary>
    /// The null-forgiving operator holds because HasFirstLogonWarning has already checked
    /// firstLogonPending for null.
    /// </summary>
    public string FirstLogonWarning =>
        HasFirstLogonWarning
            ? string.Format(CultureInfo.CurrentCulture, Strings.Get("resources.grant.firstLogon"), firstLogonPending!)
            : string.Empty;

    public bool HasFirstLogonWarning =>
        firstLogonPending is not null && selected is not null && selected.Id == firstLogonResource;

    public bool SelectedHasNoGrants => selected is not null && Grants.Count == 0;

    public override async Task RefreshAsync()
    {
        // A null result from RunAsync stops the refresh and leaves the current lists in place.
        var list = await RunAsync(() => Gateway.ListResourcesAsync(default)).ConfigureAwait(true);
        if (list is null)
        {
            return;
        }

        allGrants = list.Grants;
        // Rows are rebuilt from the new listing, so the selection is carried over by Id; if the
        // resource is gone, Selected becomes null.
        var previous = selected?.Id;
        Replace(Resources, list.Resources.Select(resource => new ResourceRow { Resource = resource }));
        Selected = previous is null ? null : Resources.FirstOrDefault(row => row.Id == previous);
        // Called directly because the Selected setter rebuilds grants only when the selection
        // actually changes, and the grant cache has just been replaced.
        ShowGrantsOfSelected();
    }

    private void ShowGrantsOfSelected()
    {
        Replace(Grants, selected is null
            ? Array.Empty<GrantRow>()
            : allGrants.Where(grant => grant.ResourceId == selected.Id)
                .Select(grant => new GrantRow { Grant = grant }));
        // Clearing the chosen grant after each rebuild keeps Revoke from acting on a row that is
        // no longer listed.
        SelectedGrant = null;
        Raise(nameof(SelectedHasNoGrants));
    }

    private Task BeginNewAsync()
    {
        // Clearing editingId makes the next save create a new resource; the editor fields reset to
        // the same defaults the fields start with.
        editingId = null;
        EditorName = string.Empty;
        EditorKind = "desktop";
        EditorInitialProgram = string.Empty;
        EditorStartMaximized = false;
        EditorEnabled = true;
        ClearMessages();
        IsEditorOpen = true;
        return Task.CompletedTask;
    }

    private Task BeginEditAsync()
    {
        if (selected is null)
        {
            return Task.CompletedTask;
        }

        editingId = selected.Id;
        EditorName = selected.Resource.Name;
        EditorKind = selected.Resource.Kind;
        // A resource without an initial program shows an empty box, and that empty string is what
        // a later save sends back.
        EditorInitialProgram = selected.Resource.InitialProgram ?? string.Empty;
        EditorStartMaximized = selected.Resource.StartMaximized;
        EditorEnabled = selected.Resource.IsEnabled;
        ClearMessages();
        IsEditorOpen = true;
        return Task.CompletedTask;
    }

    private Task CancelEditAsync()
    {
        IsEditorOpen = false;
        ClearMessages();
        return Task.CompletedTask;
    }

    private async Task SaveAsync()
    {
        var saved = await RunAsync(() => Gateway.PublishResourceAsync(new PublishResourceRequest
        {
            Id = editingId,
            Name = EditorName,
            Kind = EditorKind,
            InitialProgram = EditorInitialProgram,
            StartMaximized = EditorStartMaximized,
            IsEnabled = EditorEnabled,
        }, default)).ConfigureAwait(true);
        if (saved is null)
        {
            return;
        }

        // The editor closes only after a successful save; on failure it stays open with the
        // entered values.
        IsEditorOpen = false;
        await RefreshAsync().ConfigureAwait(true);
        // Selects the saved resource by the Id the server returned, which for a new resource is
        // known only after the call.
        Selected = Resources.FirstOrDefault(row => row.Id == saved.Id);
    }

    private async Task DeleteAsync()
    {
        // The selection is captured before awaiting so the confirmation and delete act on the same
        // resource even if the selection changes meanwhile.
        var target = selected;
        if (target is null)
        {
            return;
        }

        if (!confirmation.Confirm(Strings.Get("resources.deleteConfirm")))
        {
            return;
        }

        var answer = await RunAsync(() => Gateway.DeleteResourceAsync(target.Id, default)).ConfigureAwait(true);
        if (answer is not null)
        {
            Selected = null;
        }

        // Refresh runs even when the delete fails, so the list reflects whatever the server now
        // holds.
        await RefreshAsync().ConfigureAwait(true);
    }

    private async Task ResolveAsync()
    {
        // A failed lookup stores null, which hides the resolved text and any warning.
        resolvedPrincipal = await RunAsync(() => Gateway.ResolvePrincipalAsync(PrincipalName, default)).ConfigureAwait(true);
        Raise(nameof(ResolvedPrincipal));
        Raise(nameof(HasResolvedPrincipal));
        Raise(nameof(PrincipalWarning));
        Raise(nameof(HasPrincipalWarning));
    }

    private async Task GrantAsync()
    {
        var resource = selected;
        if (resource is null)
        {
            return;
        }

        var granted = await RunAsync(() => Gateway.GrantAsync(resource.Id, PrincipalName, default)).ConfigureAwait(true);
        if (granted is null)
        {
            return;
        }

        // Emptying the name also clears the resolved principal through the PrincipalName setter.
        PrincipalName = string.Empty;
        await RefreshAsync().ConfigureAwait(true);
        // Passing null when no first logon is needed clears any warning left from an earlier
        // grant.
        ShowFirstLogonWarning(
            granted.PrincipalNeedsFirstLogon ? granted.PrincipalDisplayName : null,
            resource.Id);
    }

    private async Task RevokeAsync()
    {
        var resource = selected;
        var grant = selectedGrant;
        if (resource is null || grant is null)
        {
            return;
        }

        if (!confirmation.Confirm(Strings.Get("resources.revokeConfirm")))
        {
            return;
        }

        // Revocation is keyed by the grant's principal SID, not the typed name.
        var answer = await RunAsync(() => Gateway.RevokeAsync(resource.Id, grant.PrincipalSid, default)).ConfigureAwait(true);
        if (answer is null)
        {
            return;
        }

        await RefreshAsync().ConfigureAwait(true);
    }

    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        // Grant rows and resource rows are rebuilt from their underlying data so their text is
        // produced again in the new language.
        ShowGrantsOfSelected();
        var previous = selected?.Id;
        // ToArray copies the resources before Replace empties the collection being read.
        var resources = Resources.Select(row => row.Resource).ToArray();
        Replace(Resources, resources.Select(resource => new ResourceRow { Resource = resource }));
        Selected = previous is null ? null : Resources.FirstOrDefault(row => row.Id == previous);
        Raise(nameof(ResolvedPrincipal));
        Raise(nameof(PrincipalWarning));
        Raise(nameof(FirstLogonWarning));
        Raise(nameof(HasFirstLogonWarning));
    }

    /// <summary>
    /// Records which principal and resource the first-logon warning belongs to;
    /// HasFirstLogonWarning compares firstLogonResource with the selected row's Id.
    /// </summary>
    private void ShowFirstLogonWarning(string? principalDisplayName, Guid resourceId)
    {
        firstLogonPending = principalDisplayName;
        firstLogonResource = resourceId;
        Raise(nameof(FirstLogonWarning));
        Raise(nameof(HasFirstLogonWarning));
    }
}
