namespace BelteRia.Domain.Authorization;

/// <summary>
/// A principal this service added to the Remote Desktop group, recorded so the change can be
/// reversed when the principal loses its last grant.
/// </summary>
public sealed record RemoteAccessAdjustment
{
    public required string PrincipalSid { get; init; }

    public required string PrincipalDisplayName { get; init; }

    /// <summary>The local group the principal was added to.</summary>
    public required string GroupName { get; init; }

    public required DateTimeOffset AppliedAtUtc { get; init; }
}
