namespace BelteRia.Infrastructure.Persistence;

/// <summary>
/// A principal enrolled for second-factor login. The TOTP
/// secret is stored protected.
/// </summary>
public sealed class SecondFactorRecord
{
    /// <summary>
    /// The principal SID identifies the enrolment; one row per enrolled principal.
    /// </summary>
    public required string Sid { get; set; }

    public required string AccountDisplayName { get; set; }

    public required string ProtectedSecret { get; set; }

    public required DateTimeOffset EnrolledAtUtc { get; set; }

    // Replay protection: the highest time-step a code was accepted from.
    // Anything at or below it is a replay.
    public long LastAcceptedStep { get; set; }

    public DateTimeOffset? LastUsedAtUtc { get; set; }
}
