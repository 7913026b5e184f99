using System.Collections.ObjectModel;
using BelteRia.AdminConsole.Localization;
using BelteRia.AdminConsole.Mvvm;
using BelteRia.AdminConsole.Services;

namespace BelteRia.AdminConsole.ViewModels;

/// <summary>
/// The audit trail: the most recent administrative changes, as the service lists them.
/// </summary>
public sealed class AuditViewModel : PageViewModel
{
    /// <summary>
    /// Creates a view model for the audit trail of <paramref name="gateway"/>.
    /// </summary>
    public AuditViewModel(IAdminGateway gateway)
        : base(gateway)
    {
        RefreshCommand = new AsyncCommand(RefreshAsync);
    }

    /// <inheritdoc />
    public override string Title => Strings.Get("nav.audit");

    /// <summary>Explains what enters the trail.</summary>
    public string Scope => Strings.Get("audit.scope");

    public ObservableCollection<AuditRow> Entries { get; } = [];

    public bool IsEmpty => Entries.Count == 0;

    public AsyncCommand RefreshCommand { get; }

    /// <inheritdoc />
    public override async Task RefreshAsync()
    {
        // A failed load keeps the rows shown before; RunAsync has already surfaced the failure.
        var listed = await RunAsync(() => Gateway.ListAuditAsync()).ConfigureAwait(true);
        if (listed is null)
        {
            return;
        }

        Replace(Entries, listed.Entries.Select(entry => new AuditRow { Entry = entry }));
        Raise(nameof(IsEmpty));
    }

    /// <inheritdoc />
    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        Raise(nameof(Scope));
        // The rows are rebuilt from the same entries so the outcome wording follows the new language.
        Replace(Entries, Entries.Select(row => new AuditRow { Entry = row.Entry }).ToList());
    }
}
