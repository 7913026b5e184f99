/*
 * Presents one active session as display text for a grid, formatting its start time locally and
 * computing how long it has run from the current clock each time Duration is read.
 */
using System.Globalization;
using BelteRia.AdminConsole.Localization;
using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.ViewModels;

public sealed class SessionRow
{
    public required SessionResponse Session { get; init; }

    public string Account => Session.AccountDisplayName;

    public string Resource => Session.ResourceName;

    public string Since => Session.StartedAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    public string Duration
    {
        get
        {
            // Recomputed on every read, so the value only advances when the binding reads it
            // again.
            var span = DateTimeOffset.UtcNow - Session.StartedAtUtc;
            // A start time later than now shows a dash; otherwise hours are truncated from the
            // total, so 26 hours 5 minutes 3 seconds shows as 26:05:03, without rolling into days.
            return span < TimeSpan.Zero
                ? "—"
                : string.Create(CultureInfo.CurrentCulture, $"{(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}");
        }
    }

    public string From => Session.ClientAddress;

    /// <summary>
    /// A session without a granting SID shows the localized none text.
    /// </summary>
    public string GrantedBy => Session.GrantedBySid ?? Strings.Get("common.none");

    public string ConnectionId => Session.ConnectionId;

    public string Node => Session.Node ?? string.Empty;

    public bool CanDisconnect => Session.CanDisconnect;
}
