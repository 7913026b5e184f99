namespace BelteRia.Domain.Authorization;

/// <summary>
/// One allow-rule: the principal (user or group, by SID) that may open one published resource.
/// </summary>
public sealed record ResourceGrant
{
    public required Guid ResourceId { get; init; }

    public required string PrincipalSid { get; init; }

    public required string PrincipalDisplayName { get; init; }

    public required DateTimeOffset CreatedAtUtc { get; init; }

    /// <exception cref="InvalidOperationException">The grant names no resource or no principal.</exception>
    public void EnsureValid()
    {
        if (ResourceId == Guid.Empty)
        {
            throw new InvalidOperationException("A grant must name the resource it allows.");
        }

        if (string.IsNullOrWhiteSpace(PrincipalSid) || string.IsNullOrWhiteSpace(PrincipalDisplayName))
        {
            throw new InvalidOperationException("A grant must name the principal it allows, by SID and by name.");
        }
    }
}
