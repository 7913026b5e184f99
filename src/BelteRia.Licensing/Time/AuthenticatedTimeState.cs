namespace BelteRia.Licensing.Time;

/// <summary>
/// The verifier-owned monotonic state spanning signed server instants and
/// effective redemption epochs. Instances are immutable: every adjustment
/// returns a new value.
/// </summary>
public sealed record AuthenticatedTimeState(
    DateTimeOffset HighestServerTime,
    DateTimeOffset HighestEffectiveTime)
{
    /// <summary>The value before any authenticated anchors exist.</summary>
    public static AuthenticatedTimeState None { get; } = new(
        HighestServerTime: DateTimeOffset.MinValue,
        HighestEffectiveTime: DateTimeOffset.MinValue);
}
