namespace BelteRia.Domain.Auditing;

/// <summary>
/// One entry of the audit trail: who attempted what, against which target, and how it came out.
/// </summary>
public sealed record AuditEntry
{
    /// <summary>Assigned by the store on insert.</summary>
    public long Id { get; init; }

    public required DateTimeOffset OccurredAtUtc { get; init; }

    public required string Operation { get; init; }

    public required AuditOutcome Outcome { get; init; }

    public required string ActorSid { get; init; }

    public required string ActorDisplayName { get; init; }

    public string? Target { get; init; }

    /// <summary>Why a refused or failed attempt came out as it did; never a secret.</summary>
    public string? Detail { get; init; }
}
