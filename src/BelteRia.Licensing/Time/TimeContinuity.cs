namespace BelteRia.Licensing.Time;

/// <summary>How far the effective time can be trusted.</summary>
public enum TimeContinuity
{
    /// <summary>Anchored to a signed server time recorded in this process.</summary>
    Anchored,

    /// <summary>No anchor yet, and the wall clock has not gone back.</summary>
    Plausible,

    /// <summary>No anchor, and the wall clock is behind the persisted mark.</summary>
    Broken,
}
