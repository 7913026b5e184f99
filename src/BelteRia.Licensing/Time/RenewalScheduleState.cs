namespace BelteRia.Licensing.Time;

/// <summary>
/// Persisted retry ladder state. Deliberately small and verifier-owned: the
/// CLI must round-trip it verbatim and must not reimplement the rules around
/// it.
/// </summary>
public sealed record RenewalScheduleState(
    int ConsecutiveTransientFailures,
    DateTimeOffset? NotBefore)
{
    /// <summary>
    /// Starts with zero failures and no NotBefore, so IsDue reports a renewal as due at any
    /// instant.
    /// </summary>
    public static RenewalScheduleState Initial { get; } = new(0, null);

    /// <summary>True when the client may attempt a renewal now.</summary>
    public bool IsDue(DateTimeOffset now) => NotBefore is null || now >= NotBefore.Value;
}
