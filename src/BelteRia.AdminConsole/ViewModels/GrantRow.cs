using BelteRia.AdminConsole.Localization;
using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.ViewModels;

/// <summary>
/// One grant after its principal-kind wording has been resolved through <see cref="Strings" />.
/// </summary>
public sealed class GrantRow
{
    public required GrantResponse Grant { get; init; }

    public string PrincipalDisplayName => Grant.PrincipalDisplayName;

    /// <summary>
    /// A null principal kind shows a dash instead of looking up a key that has no suffix.
    /// </summary>
    public string PrincipalKind => Grant.PrincipalKind is null
        ? "—"
        : Strings.Get("principal.kind." + Grant.PrincipalKind);

    public string PrincipalSid => Grant.PrincipalSid;

    public string GrantedAt => Grant.CreatedAtUtc.ToLocalTime()
        .ToString("g", System.Globalization.CultureInfo.CurrentCulture);
}
