namespace BelteRia.Contracts.Admin;

/// <summary>Lists the published resources and all their grants.</summary>
public sealed record ListResourcesRequest : AdminRequest;

/// <summary>Publishes a new resource, or updates the one named by <see cref="Id"/>.</summary>
public sealed record PublishResourceRequest : AdminRequest
{
    /// <summary>Null publishes a new resource; otherwise the resource must exist.</summary>
    public Guid? Id { get; init; }

    public required string Name { get; init; }

    /// <summary><c>desktop</c> or <c>application</c>.</summary>
    public required string Kind { get; init; }

    public string? InitialProgram { get; init; }

    /// <summary>Refused by the service when not blank.</summary>
    public string? WorkingDirectory { get; init; }

    public bool StartMaximized { get; init; }

    public bool IsEnabled { get; init; }
}

/// <summary>Deletes a resource together with its grants.</summary>
public sealed record DeleteResourceRequest : AdminRequest
{
    public required Guid Id { get; init; }
}

/// <summary>Resolves a Windows user or group name.</summary>
public sealed record ResolvePrincipalRequest : AdminRequest
{
    public required string Name { get; init; }
}

/// <summary>Grants a user or group, by name, access to a resource.</summary>
public sealed record GrantResourceRequest : AdminRequest
{
    public required Guid ResourceId { get; init; }

    public required string PrincipalName { get; init; }
}

/// <summary>Revokes a principal's access to a resource.</summary>
public sealed record RevokeResourceRequest : AdminRequest
{
    public required Guid ResourceId { get; init; }

    public required string PrincipalSid { get; init; }
}

/// <summary>The published resources and every grant on them.</summary>
public sealed record ResourceListResponse : AdminResponse
{
    public required IReadOnlyList<ResourceResponse> Resources { get; init; }

    public required IReadOnlyList<GrantResponse> Grants { get; init; }
}

/// <summary>One published resource.</summary>
public sealed record ResourceResponse : AdminResponse
{
    public required Guid Id { get; init; }

    public required string Name { get; init; }

    /// <summary><c>desktop</c> or <c>application</c>.</summary>
    public required string Kind { get; init; }

    public string? InitialProgram { get; init; }

    public string? WorkingDirectory { get; init; }

    public bool StartMaximized { get; init; }

    public bool IsEnabled { get; init; }

    public required DateTimeOffset CreatedAtUtc { get; init; }
}

/// <summary>One principal's access to a resource.</summary>
public sealed record GrantResponse : AdminResponse
{
    public required Guid ResourceId { get; init; }

    public required string PrincipalSid { get; init; }

    public required string PrincipalDisplayName { get; init; }

    /// <summary>The <c>PrincipalKind</c> name; null when the SID no longer resolves.</summary>
    public string? PrincipalKind { get; init; }

    public required DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>Set on a fresh grant to a user who must sign in once before a session can start.</summary>
    public bool PrincipalNeedsFirstLogon { get; init; }
}

/// <summary>A resolved Windows user or group.</summary>
public sealed record PrincipalResponse : AdminResponse
{
    public required string Sid { get; init; }

    public required string DisplayName { get; init; }

    /// <summary><c>User</c>, <c>Group</c>, <c>WellKnownGroup</c>, <c>Computer</c> or <c>Other</c>.</summary>
    public required string Kind { get; init; }

    public bool IsUsableForAuthorization { get; init; }
}
