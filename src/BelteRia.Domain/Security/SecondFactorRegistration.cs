namespace BelteRia.Domain.Security;

/// <summary>
/// One account's enrolled second factor: the shared secret and the last step it accepted, so a
/// code is never accepted twice.
/// </summary>
public sealed record SecondFactorRegistration
{
    public required string Sid { get; init; }

    public required string AccountDisplayName { get; init; }

    /// <summary>The TOTP secret in clear; protected only where it is stored.</summary>
    public required byte[] Secret { get; init; }

    public required DateTimeOffset EnrolledAtUtc { get; init; }

    /// <summary>The last time step a code was accepted for; zero when none yet.</summary>
    public long LastAcceptedStep { get; init; }

    public DateTimeOffset? LastUsedAtUtc { get; init; }
}
