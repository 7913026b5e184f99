namespace BelteRia.Domain.Auditing;

/// <summary>
/// How an attempt at something significant came out.
/// </summary>
public enum AuditOutcome
{
    /// <summary>The attempt completed.</summary>
    Succeeded = 0,

    /// <summary>The attempt was refused — an authorization or policy decision that worked as intended.</summary>
    Refused = 1,

    /// <summary>The attempt was valid but could not be carried out; <see cref="AuditEntry.Detail"/> says why.</summary>
    Failed = 2
}

/// <summary>
/// The append-only account of what happened: once recorded, an entry is
/// never edited or removed. The application writes through this
/// abstraction and does not depend on how the trail is stored.
/// </summary>
public interface IAuditTrail
{
    /// <summary>Appends one entry.</summary>
    Task RecordAsync(AuditEntry entry, CancellationToken cancellationToken = default);

    /// <summary>The most recently recorded entries, newest first, up to <paramref name="limit"/>.</summary>
    Task<IReadOnlyList<AuditEntry>> ReadRecentAsync(int limit, CancellationToken cancellationToken = default);
}
