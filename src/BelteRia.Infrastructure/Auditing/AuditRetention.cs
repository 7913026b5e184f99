namespace BelteRia.Infrastructure.Auditing;

/// <summary>
/// Retention policy for the central audit log: how long events are kept,
/// how many rows a single read may return, and how often pruning runs.
/// </summary>
public sealed record AuditRetention
{
    /// <summary>Events older than <see cref="Days"/> days are pruned. Default 365.</summary>
    public int Days { get; init; } = 365;

    /// <summary>Upper bound on rows a single read may return. Default 500.</summary>
    public int ReadLimit { get; init; } = 500;

    /// <summary>Cadence of the background prune job. Default one hour.</summary>
    public TimeSpan PruneInterval { get; init; } = TimeSpan.FromHours(1);
}
