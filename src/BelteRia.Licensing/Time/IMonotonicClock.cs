namespace BelteRia.Licensing.Time;

/// <summary>A clock that only moves forward, unaffected by wall clock changes.</summary>
public interface IMonotonicClock
{
    /// <summary>Time elapsed since the clock's origin.</summary>
    TimeSpan Elapsed { get; }
}
