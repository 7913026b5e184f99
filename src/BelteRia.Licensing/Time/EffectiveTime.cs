namespace BelteRia.Licensing.Time;

/// <summary>The local instant the license system honors, with continuity.</summary>
public readonly record struct EffectiveTime(
    DateTimeOffset Instant,
    TimeContinuity Continuity);
