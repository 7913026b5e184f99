using BelteRia.AdminConsole.Localization;
using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.ViewModels;

/// <summary>
/// One published resource with its kind and yes/no wording resolved through
/// <see cref="Strings" />, so a binding never calls back into the ViewModel.
/// </summary>
public sealed class ResourceRow
{
    public required ResourceResponse Resource { get; init; }

    public Guid Id => Resource.Id;

    public string Name => Resource.Name;

    /// <summary>
    /// The kind string from the service becomes part of the resource key, so each kind needs a
    /// "resources.kind." entry.
    /// </summary>
    public string Kind => Strings.Get("resources.kind." + Resource.Kind);

    public string InitialProgram => Resource.InitialProgram ?? string.Empty;

    public string Enabled => Strings.Get(Resource.IsEnabled ? "common.yes" : "common.no");

    /// <summary>
    /// Start-maximised matters only for the kind "application", compared exactly and
    /// case-sensitively; every other kind shows a dash.
    /// </summary>
    public string StartMaximized => Resource.Kind == "application"
        ? Strings.Get(Resource.StartMaximized ? "common.yes" : "common.no")
        : "—";

    public string CreatedAt => Resource.CreatedAtUtc.ToLocalTime()
        .ToString("g", System.Globalization.CultureInfo.CurrentCulture);
}
