namespace BelteRia.Infrastructure.Persistence;

/// <summary>
/// A print agent's durable identity. <see cref="TokenHash"/>
/// is the SHA-256 of the cleartext bearer token, which lives only on the
/// agent's machine — the server never stores it reversibly. It is NOT a
/// <see cref="ProtectedSecret"/>: this token is only ever compared (hashed and
/// compared), never decrypted back. <see cref="MachineName"/> is the machine
/// name this agent's queue is shared under.
/// </summary>
public sealed class PrintAgentRecord
{
    /// <summary>
    /// Agent id; the bearer token is checked against TokenHash, never against this.
    /// </summary>
    public required string Id { get; set; }

    public required string TokenHash { get; set; }

    public required string MachineName { get; set; }

    public DateTimeOffset EnrolledAtUtc { get; set; }

    /// <summary>Audit-only: the SID of the principal that enrolled this
    /// agent.</summary>
    public required string EnrolledBySid { get; set; }

    /// <summary>
    /// Null until the agent is seen after enrolment.
    /// </summary>
    public DateTimeOffset? LastSeenAtUtc { get; set; }

    /// <summary>
    /// Revocation keeps the row rather than deleting it, so the enrolment audit fields remain.
    /// </summary>
    public bool Revoked { get; set; }
}
