namespace BelteRia.Contracts.Admin;

/// <summary>Asks for the most recent audit records.</summary>
public sealed record ListAuditRequest : AdminRequest
{
    public int Limit { get; init; } = 200;
}

/// <summary>The most recent audit records.</summary>
public sealed record AuditListResponse : AdminResponse
{
    public required IReadOnlyList<AuditEntryResponse> Entries { get; init; }
}

/// <summary>One audited change.</summary>
public sealed record AuditEntryResponse
{
    public required long Id { get; init; }

    public required DateTimeOffset OccurredAtUtc { get; init; }

    public required string Operation { get; init; }

    /// <summary><c>Succeeded</c>, <c>Refused</c> or <c>Failed</c>.</summary>
    public required string Outcome { get; init; }

    public required string ActorSid { get; init; }

    public required string ActorDisplayName { get; init; }

    public string? Target { get; init; }

    public string? Detail { get; init; }
}
