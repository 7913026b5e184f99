using System.Globalization;
using BelteRia.AdminConsole.Localization;
using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.ViewModels;

/// <summary>
/// One audited change with its time in local form and its outcome resolved through <see cref="Strings" />.
/// </summary>
public sealed class AuditRow
{
    public required AuditEntryResponse Entry { get; init; }

    public string OccurredAt => Entry.OccurredAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    public string Operation => Entry.Operation;

    /// <summary>The outcome name becomes part of the key, so each outcome needs an "audit.outcome." entry.</summary>
    public string Outcome => Strings.Get("audit.outcome." + Entry.Outcome);

    public string Actor => Entry.ActorDisplayName;

    public string Target => Entry.Target ?? string.Empty;

    public string Detail => Entry.Detail ?? string.Empty;
}
