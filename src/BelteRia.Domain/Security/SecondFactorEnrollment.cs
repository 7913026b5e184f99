namespace BelteRia.Domain.Security;

/// <summary>An enrolment as listed for administration: who, since when, last used; never the secret.</summary>
public sealed record SecondFactorEnrollment
{
    public required string Sid { get; init; }

    public required string AccountDisplayName { get; init; }

    public required DateTimeOffset EnrolledAtUtc { get; init; }

    public DateTimeOffset? LastUsedAtUtc { get; init; }
}
