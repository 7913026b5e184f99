namespace BelteRia.Contracts.Admin;

/// <summary>Lists the open portal sessions, this node's and the cluster's.</summary>
public sealed record ListSessionsRequest : AdminRequest;

/// <summary>Cuts a session's portal connection and leaves its Windows session running.</summary>
public sealed record DisconnectSessionRequest : AdminRequest
{
    public required string ConnectionId { get; init; }
}

/// <summary>Cuts a session's portal connection and logs its Windows session off.</summary>
public sealed record EndSessionRequest : AdminRequest
{
    public required string ConnectionId { get; init; }
}

/// <summary>The open sessions.</summary>
public sealed record SessionListResponse : AdminResponse
{
    public required IReadOnlyList<SessionResponse> Sessions { get; init; }
}

/// <summary>One open session.</summary>
public sealed record SessionResponse
{
    public required string ConnectionId { get; init; }

    public required string AccountSid { get; init; }

    public required string AccountDisplayName { get; init; }

    /// <summary><see cref="Guid.Empty"/> for a session on another node.</summary>
    public required Guid ResourceId { get; init; }

    public required string ResourceName { get; init; }

    public string? GrantedBySid { get; init; }

    public required string ClientAddress { get; init; }

    public required DateTimeOffset StartedAtUtc { get; init; }

    /// <summary>The node serving the session; null outside a cluster.</summary>
    public string? Node { get; init; }

    /// <summary>False for a session on another node, which cannot be cut from here.</summary>
    public bool CanDisconnect { get; init; } = true;
}
