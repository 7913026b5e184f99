using BelteRia.Licensing.State;

namespace BelteRia.Licensing.Time;

/// <summary>Production jitter source backed by the shared pseudo random number generator.</summary>
public sealed class RandomJitterSource : IJitterSource
{
    /// <summary>Returns a fraction in [0,1).</summary>
    public double NextRatio() => System.Random.Shared.NextDouble();
}

/// <summary>Monotonic clock built on the platform tick source. Always present, never rewritten.</summary>
public sealed class StopwatchMonotonicClock : IMonotonicClock
{
    /// <summary>
    /// Captured once at construction, so Elapsed measures from clock creation and is unaffected by
    /// wall clock changes.
    /// </summary>
    private readonly long origin = System.Diagnostics.Stopwatch.GetTimestamp();

    /// <summary>Elapsed time since this clock was created.</summary>
    public TimeSpan Elapsed => System.Diagnostics.Stopwatch.GetElapsedTime(origin);
}

/// <summary>The licensing clock: wall clock plus monotonic clock plus the persisted high water mark.</summary>
public sealed class LicensingClock
{
    private readonly System.TimeProvider wallClock;
    private readonly IMonotonicClock monotonic;
    private readonly object gate = new();

    private System.DateTimeOffset highestServerTime;
    private System.DateTimeOffset highestEffectiveTime;
    /// <summary>
    /// Null until a server time is recorded in this process; the anchor is not persisted, so a
    /// restart reports Plausible or Broken until the next authenticated response.
    /// </summary>
    private System.DateTimeOffset? anchorServerTime;
    /// <summary>
    /// Monotonic reading taken together with anchorServerTime; their difference advances the anchor
    /// without consulting the wall clock.
    /// </summary>
    private TimeSpan anchorElapsed;

    public LicensingClock(System.TimeProvider wallClock, IMonotonicClock monotonic, AuthenticatedTimeState persisted)
    {
        System.ArgumentNullException.ThrowIfNull(wallClock);
        System.ArgumentNullException.ThrowIfNull(monotonic);
        System.ArgumentNullException.ThrowIfNull(persisted);
        this.wallClock = wallClock;
        this.monotonic = monotonic;
        highestServerTime = persisted.HighestServerTime;
        highestEffectiveTime = persisted.HighestEffectiveTime;
    }

    /// <summary>The persisted time state for the authenticated time record store.</summary>
    public AuthenticatedTimeState State
    {
        get
        {
            lock (gate)
            {
                return new AuthenticatedTimeState(highestServerTime, highestEffectiveTime);
            }
        }
    }

    /// <summary>Latest authenticated server time, or null when this instance has never authenticated.</summary>
    public DateTimeOffset? LastAuthenticatedServerTime
    {
        get
        {
            lock (gate)
            {
                // MinValue is the never-authenticated marker, so a persisted state with no server
                // time reads as null.
                return highestServerTime == DateTimeOffset.MinValue ? null : highestServerTime;
            }
        }
    }

    /// <summary>Read the effective time used for every licensing comparison.</summary>
    public EffectiveTime Read()
    {
        // Wall and monotonic readings are taken outside the lock so a slow time provider does not
        // hold the gate.
        var wallNow = this.wallClock.GetUtcNow().ToUniversalTime();
        var elapsed = this.monotonic.Elapsed;
        lock (this.gate)
        {
            // Only flagged when a mark exists; a fresh state at MinValue can never look like a
            // backward jump.
            var wallJumpedBack = this.highestEffectiveTime != DateTimeOffset.MinValue && wallNow < this.highestEffectiveTime;
            var candidate = this.highestEffectiveTime;
            if (this.anchorServerTime is { } server)
            {
                // Example: anchor at 12:00 recorded when elapsed was 10s, elapsed now 70s, so the
                // lower bound is 12:01 even if the wall clock says 11:00.
                var monotonicLowerBound = server + (elapsed - this.anchorElapsed);
                if (monotonicLowerBound > candidate)
                {
                    candidate = monotonicLowerBound;
                }
            }

            if (wallNow > candidate)
            {
                candidate = wallNow;
            }

            // The effective time only ever ratchets up, taking the largest of the previous mark,
            // the monotonic bound and the wall clock.
            this.highestEffectiveTime = candidate;
            // An anchor outranks a wall jump: with a server anchor the result stays Anchored even
            // when the wall clock went back.
            var continuity = this.anchorServerTime is not null
                ? TimeContinuity.Anchored
                : wallJumpedBack ? TimeContinuity.Broken : TimeContinuity.Plausible;
            return new EffectiveTime(candidate, continuity);
        }
    }

    /// <summary>
    /// Raise the high water marks from a server time that came out of a signature verified
    /// control plane response. A server time below the current mark is ignored; the clock never
    /// goes backward even when a replayed or delayed response arrives later.
    /// </summary>
    public void RecordAuthenticatedServerTime(DateTimeOffset serverTime)
    {
        var utc = serverTime.ToUniversalTime();
        var elapsed = this.monotonic.Elapsed;
        lock (this.gate)
        {
            // Equal times are accepted, which refreshes the anchor against the current monotonic
            // reading.
            if (utc < this.highestServerTime)
            {
                return;
            }

            this.highestServerTime = utc;
            this.anchorServerTime = utc;
            this.anchorElapsed = elapsed;
            // The effective mark may already be ahead from the wall clock; it is never lowered
            // here.
            if (utc > this.highestEffectiveTime)
            {
                this.highestEffectiveTime = utc;
            }
        }
    }
}
