using System.Globalization;
using BelteRia.AdminConsole.Localization;
using BelteRia.AdminConsole.Mvvm;
using BelteRia.AdminConsole.Services;
using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.ViewModels;

/// <summary>
/// The start page: the questions an operator asks first - which version, whether the engine is alive and how loaded.
/// </summary>
public sealed class StatusViewModel : PageViewModel
{
    private bool engineHealthy;
    private string engineState = string.Empty;
    private string endpoint = string.Empty;
    private string? protocolVersion;
    private int? parameterCount;
    private DateTimeOffset? checkedAt;
    private int elapsedMilliseconds;
    private string? detail;
    private int sessionCount;
    private int resourceCount;
    private string? serviceVersion;
    private string? serviceBuild;
    private DateTimeOffset? startedAt;
    private string? clusterRole;
    private string? controlNodeAddress;
    private bool? controlNodeReachable;
    private int? clusterNodes;
    private int? clusterSeatsInUse;

    /// <summary>
    /// Creates a view model for the status of <paramref name="gateway"/>.
    /// </summary>
    public StatusViewModel(IAdminGateway gateway)
        : base(gateway)
    {
        RefreshCommand = new AsyncCommand(RefreshAsync);
    }

    /// <inheritdoc />
    public override string Title => Strings.Get("nav.status");

    /// <summary>
    /// Gets the command that re-queries the server and the engine.
    /// </summary>
    public AsyncCommand RefreshCommand { get; }

    /// <summary>
    /// Gets the version of the server, or the not-reported placeholder.
    /// </summary>
    public string ServiceVersion => serviceVersion ?? Strings.Get("common.none");

    /// <summary>
    /// Gets the build of the server as shown after the version, empty while none is known.
    /// </summary>
    public string ServiceBuild =>
        string.IsNullOrWhiteSpace(serviceBuild) ? string.Empty : $" ({serviceBuild})";

    /// <summary>
    /// Gets when the server started, as shown on the page, or the never placeholder.
    /// </summary>
    public string StartedAt => startedAt is { } at
        ? at.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
        : Strings.Get("common.never");

    /// <summary>
    /// Gets a value indicating whether the engine answered the last probe.
    /// </summary>
    public bool IsEngineHealthy
    {
        get => engineHealthy;
        private set
        {
            // EngineHealthText depends on this flag, so it is raised only when the flag actually
            // changes.
            if (Set(ref engineHealthy, value))
            {
                Raise(nameof(EngineHealthText));
            }
        }
    }

    /// <summary>
    /// Gets the verdict on the engine as shown beside its indicator.
    /// </summary>
    public string EngineHealthText =>
        Strings.Get(engineHealthy ? "status.engine.healthy" : "status.engine.unhealthy");

    /// <summary>
    /// Gets the state the engine reported.
    /// </summary>
    public string EngineState
    {
        get => engineState;
        private set => Set(ref engineState, value);
    }

    /// <summary>
    /// Gets the endpoint the engine is addressed at.
    /// </summary>
    public string Endpoint
    {
        get => endpoint;
        private set => Set(ref endpoint, value);
    }

    /// <summary>
    /// Gets the cluster role of the server: none, a remote access node or the control node.
    /// </summary>
    public string ClusterRole => Strings.Get(clusterRole switch
    {
        "AccessNode" => "status.cluster.accessNode",
        "ControlNode" => "status.cluster.controlNode",
        _ => "status.cluster.standalone",
    });

    /// <summary>
    /// Gets a value indicating whether the server is part of a cluster at all, so that the peer detail row is shown.
    /// </summary>
    public bool IsInCluster => clusterRole is "AccessNode" or "ControlNode";

    /// <summary>
    /// Gets the peer record backing the cluster role - who the server is the access node of, or this cluster's nodes and licensed seats.
    /// </summary>
    public string ClusterDetail => clusterRole switch
    {
        "AccessNode" => string.Format(CultureInfo.CurrentCulture,
            Strings.Get(controlNodeReachable is null
                ? "status.cluster.noContactYet"
                : controlNodeReachable.Value ? "status.cluster.reachable" : "status.cluster.unreachable"),
            controlNodeAddress ?? Strings.Get("common.none")),
        "ControlNode" => string.Format(CultureInfo.CurrentCulture,
            Strings.Get("status.cluster.serving"),
            clusterNodes ?? 0,
            clusterSeatsInUse ?? 0),
        _ => string.Empty,
    };

    /// <summary>
    /// Gets the protocol version the engine reported.
    /// </summary>
    public string ProtocolVersion => protocolVersion ?? Strings.Get("common.none");

    /// <summary>
    /// Gets the number of parameters the engine reported.
    /// </summary>
    public string ParameterCount => parameterCount?.ToString(CultureInfo.CurrentCulture) ?? Strings.Get("common.none");

    /// <summary>
    /// Gets when the engine was last probed, in local time.
    /// </summary>
    public string CheckedAt => checkedAt is { } at
        ? at.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
        : Strings.Get("common.never");

    /// <summary>
    /// Gets how long the last probe took.
    /// </summary>
    public string Elapsed => string.Create(CultureInfo.CurrentCulture, $"{elapsedMilliseconds} ms");

    /// <summary>
    /// Gets the diagnostic detail accompanying a failed probe, empty otherwise.
    /// </summary>
    public string Detail => detail ?? string.Empty;

    /// <summary>
    /// Gets a value indicating whether there is detail to show.
    /// </summary>
    public bool HasDetail => !string.IsNullOrWhiteSpace(detail);

    /// <summary>
    /// Gets the number of open sessions.
    /// </summary>
    public int SessionCount
    {
        get => sessionCount;
        private set => Set(ref sessionCount, value);
    }

    /// <summary>
    /// Gets the number of configured resources.
    /// </summary>
    public int ResourceCount
    {
        get => resourceCount;
        private set => Set(ref resourceCount, value);
    }

    /// <inheritdoc />
    public override async Task RefreshAsync()
    {
        // Each of the four queries is independent: a failed one leaves its fields as they were and
        // does not stop the rest, so the page can show a mix of fresh and earlier values.
        var serviceInfo = await RunAsync(() => Gateway.GetServiceInfoAsync()).ConfigureAwait(true);
        if (serviceInfo is not null)
        {
            // These fields back computed properties, so each such property is raised by hand after
            // assignment.
            serviceVersion = serviceInfo.Version;
            serviceBuild = serviceInfo.Build;
            startedAt = serviceInfo.StartedAtUtc;
            clusterRole = serviceInfo.ClusterRole;
            controlNodeAddress = serviceInfo.ControlNodeAddress;
            controlNodeReachable = serviceInfo.ControlNodeReachable;
            clusterNodes = serviceInfo.ClusterNodes;
            clusterSeatsInUse = serviceInfo.ClusterSeatsInUse;
            Raise(nameof(ServiceVersion));
            Raise(nameof(ServiceBuild));
            Raise(nameof(StartedAt));
            Raise(nameof(ClusterRole));
            Raise(nameof(IsInCluster));
            Raise(nameof(ClusterDetail));
        }

        var health = await RunAsync(() => Gateway.GetEngineHealthAsync()).ConfigureAwait(true);
        if (health is not null)
        {
            // Engine values with their own setters raise themselves; the rest are plain fields and
            // are raised below.
            IsEngineHealthy = health.IsHealthy;
            EngineState = health.State;
            Endpoint = health.Endpoint;
            protocolVersion = health.ProtocolVersion;
            parameterCount = health.ParameterCount;
            checkedAt = health.CheckedAtUtc;
            elapsedMilliseconds = health.ElapsedMilliseconds;
            detail = health.Detail;
            Raise(nameof(ProtocolVersion));
            Raise(nameof(ParameterCount));
            Raise(nameof(CheckedAt));
            Raise(nameof(Elapsed));
            Raise(nameof(Detail));
            Raise(nameof(HasDetail));
        }

        var sessions = await RunAsync(() => Gateway.ListSessionsAsync()).ConfigureAwait(true);
        if (sessions is not null)
        {
            // Only the counts are kept; the lists fetched here are not stored on this page.
            SessionCount = sessions.Sessions.Count;
        }

        var resources = await RunAsync(() => Gateway.ListResourcesAsync()).ConfigureAwait(true);
        if (resources is not null)
        {
            ResourceCount = resources.Resources.Count;
        }
    }

    /// <inheritdoc />
    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        // Each property listed here formats through Strings or the current culture.
        Raise(nameof(EngineHealthText));
        Raise(nameof(ClusterRole));
        Raise(nameof(ClusterDetail));
        Raise(nameof(ProtocolVersion));
        Raise(nameof(ParameterCount));
        Raise(nameof(CheckedAt));
        Raise(nameof(ServiceVersion));
        Raise(nameof(StartedAt));
    }
}
