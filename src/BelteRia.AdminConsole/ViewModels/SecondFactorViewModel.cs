/*
 * Runs the second-factor settings page: a single mode string chosen through three mutually
 * exclusive booleans, and a list of enrolled accounts that can be reset one at a time. Loading,
 * saving the mode and removing an enrollment each return the full server state, which Apply copies
 * into the mode and the rows while keeping the selection by SID.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using BelteRia.AdminConsole.Localization;
using BelteRia.AdminConsole.Mvvm;
using BelteRia.AdminConsole.Services;
using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.ViewModels;

public sealed class SecondFactorRow
{
    public required SecondFactorEnrollmentEntry Entry { get; init; }

    public string Account => Entry.AccountDisplayName;

    /// <summary>
    /// Stored times are UTC and are shown in local time with the current culture's short date and
    /// time pattern.
    /// </summary>
    public string EnrolledAt => Entry.EnrolledAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// An enrollment that has never been used shows the localized word for never instead of a time.
    /// </summary>
    public string LastUsed => Entry.LastUsedAtUtc?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
        ?? Strings.Get("common.never");

    public string Sid => Entry.Sid;
}

public sealed class SecondFactorViewModel : PageViewModel
{
    private readonly IConfirmation confirmation;
    private SecondFactorRow? selected;
    /// <summary>
    /// Holds one of Disabled, Optional or Required and starts as Disabled until the first refresh
    /// replaces it with the server's value.
    /// </summary>
    private string mode = "Disabled";

    public SecondFactorViewModel(IAdminGateway gateway, IConfirmation confirmation)
        : base(gateway)
    {
        this.confirmation = confirmation;
        RefreshCommand = new AsyncCommand(RefreshAsync);
        SaveCommand = new AsyncCommand(SaveAsync);
        RemoveCommand = new AsyncCommand(RemoveAsync, () => selected is not null);
    }

    public override string Title => Strings.Get("nav.secondFactor");

    public string Scope => Strings.Get("secondFactor.scope");

    /// <summary>
    /// The three booleans all read the single mode string, so exactly one of them is true when mode
    /// holds one of the three names.
    /// </summary>
    public bool IsDisabled
    {
        get => string.Equals(mode, "Disabled", StringComparison.Ordinal);
        set => Choose(value, "Disabled");
    }

    public bool IsOptional
    {
        get => string.Equals(mode, "Optional", StringComparison.Ordinal);
        set => Choose(value, "Optional");
    }

    public bool IsRequired
    {
        get => string.Equals(mode, "Required", StringComparison.Ordinal);
        set => Choose(value, "Required");
    }

    public string RemovalExplanation => Strings.Get("secondFactor.remove.hint");

    public ObservableCollection<SecondFactorRow> Enrollments { get; } = [];

    public bool IsEmpty => Enrollments.Count == 0;

    public SecondFactorRow? Selected
    {
        get => selected;
        set
        {
            if (Set(ref selected, value))
            {
                RemoveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public AsyncCommand RefreshCommand { get; }

    public AsyncCommand SaveCommand { get; }

    public AsyncCommand RemoveCommand { get; }

    public override async Task RefreshAsync()
    {
        var state = await RunAsync(() => Gateway.GetSecondFactorAsync(default)).ConfigureAwait(true);
        if (state is null)
        {
            return;
        }

        Apply(state);
    }

    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        Raise(nameof(Scope));
        Raise(nameof(RemovalExplanation));
        var previous = selected?.Sid;
        // ToList copies the rows before Replace clears the collection they come from; new rows
        // make the localized date texts be read again.
        Replace(Enrollments, Enrollments.Select(row => new SecondFactorRow { Entry = row.Entry }).ToList());
        Selected = previous is null
            ? null
            : Enrollments.FirstOrDefault(row => string.Equals(row.Sid, previous, StringComparison.Ordinal));
    }

    /// <summary>
    /// A false value, such as a radio button being unchecked, is ignored so that only choosing an
    /// option changes the mode; choosing the current mode also does nothing.
    /// </summary>
    private void Choose(bool chosen, string value)
    {
        if (!chosen || string.Equals(mode, value, StringComparison.Ordinal))
        {
            return;
        }

        mode = value;
        // All three are raised because choosing one option also changes the other two.
        Raise(nameof(IsDisabled));
        Raise(nameof(IsOptional));
        Raise(nameof(IsRequired));
    }

    private async Task SaveAsync()
    {
        // The mode is sent to the server only here; choosing an option alone changes nothing on
        // the server.
        var state = await RunAsync(() => Gateway.SetSecondFactorModeAsync(mode, default)).ConfigureAwait(true);
        if (state is null)
        {
            return;
        }

        Apply(state);
        Notify("secondFactor.saved");
    }

    private async Task RemoveAsync()
    {
        var target = selected;
        if (target is null)
        {
            return;
        }

        if (!confirmation.Confirm(string.Format(
            CultureInfo.CurrentCulture, Strings.Get("secondFactor.remove.confirm"), target.Account)))
        {
            return;
        }

        var state = await RunAsync(() => Gateway.ResetSecondFactorAsync(target.Sid, default)).ConfigureAwait(true);
        if (state is null)
        {
            return;
        }

        Apply(state);
        Notify("secondFactor.removed");
    }

    private void Apply(SecondFactorResponse state)
    {
        // The mode from the server overwrites the local choice, so an unsaved selection is lost
        // after a refresh or removal.
        mode = state.Mode;
        var previous = selected?.Sid;
        Replace(Enrollments, state.Enrollments.Select(entry => new SecondFactorRow { Entry = entry }));
        // Rows are new objects, so the selection is restored by an ordinal match on SID, or
        // cleared if that account is no longer enrolled.
        Selected = previous is null
            ? null
            : Enrollments.FirstOrDefault(row => string.Equals(row.Sid, previous, StringComparison.Ordinal));
        Raise(nameof(IsDisabled));
        Raise(nameof(IsOptional));
        Raise(nameof(IsRequired));
        Raise(nameof(IsEmpty));
    }
}
