namespace BelteRia.Contracts.Admin;

/// <summary>Asks for the service's version, start time and cluster role.</summary>
public sealed record GetServiceInfoRequest : AdminRequest;

/// <summary>The service's version, start time and place in a cluster.</summary>
public sealed record ServiceInfoResponse : AdminResponse
{
    /// <summary><c>Major.Minor.Patch</c>.</summary>
    public required string Version { get; init; }

    public string? Build { get; init; }

    public required DateTimeOffset StartedAtUtc { get; init; }

    /// <summary><c>Standalone</c>, <c>AccessNode</c> or <c>ControlNode</c>.</summary>
    public required string ClusterRole { get; init; }

    public string? ControlNodeAddress { get; init; }

    /// <summary>Whether the last contact with the control node succeeded; null before any contact.</summary>
    public bool? ControlNodeReachable { get; init; }

    /// <summary>Fresh nodes; control node only.</summary>
    public int? ClusterNodes { get; init; }

    /// <summary>Seats in use across the cluster; control node only.</summary>
    public int? ClusterSeatsInUse { get; init; }
}

/// <summary>Asks for the remote desktop engine's health.</summary>
public sealed record GetEngineHealthRequest : AdminRequest;

/// <summary>The latest health reading of the remote desktop engine (guacd).</summary>
public sealed record EngineHealthResponse : AdminResponse
{
    /// <summary>The <c>GuacdHealthState</c> name.</summary>
    public required string State { get; init; }

    public required bool IsHealthy { get; init; }

    public required string Endpoint { get; init; }

    public required DateTimeOffset CheckedAtUtc { get; init; }

    public required int ElapsedMilliseconds { get; init; }

    public string? ProtocolVersion { get; init; }

    public int? ParameterCount { get; init; }

    public string? Detail { get; init; }
}
