namespace BelteRia.Contracts.Admin;

/// <summary>
/// One enrolled operator when listing second-factor enrollments. There is no secret here, only the
/// administrator's SID, display name, and enrollment/usage timestamps.
/// </summary>
public sealed record SecondFactorEnrollmentEntry
{
    /// <summary>Windows SID of the enrolled administrator.</summary>
    public required string Sid { get; init; }

    /// <summary>Display name of the account as proven by Windows Hello (DOMAIN\user).</summary>
    public required string AccountDisplayName { get; init; }

    /// <summary>When the operator enrolled.</summary>
    public required DateTimeOffset EnrolledAtUtc { get; init; }

    /// <summary>Most recent successful assertion, if any.</summary>
    public DateTimeOffset? LastUsedAtUtc { get; init; }
}
