namespace BelteRia.Licensing.Time;

/// <summary>Scheduling constants and the pure decision functions for renewal attempts.</summary>
public static class RenewalSchedule
{
    /// <summary>Jitter window subtracted from <c>refresh_after</c> for normal renewals only.</summary>
    public static readonly TimeSpan NormalRenewalJitterWindow = TimeSpan.FromMinutes(5);

    /// <summary>Exponential base for transient failure backoff.</summary>
    public static readonly TimeSpan BaseBackoff = TimeSpan.FromSeconds(30);

    /// <summary>Backoff ceiling.</summary>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(1);

    /// <summary>
    /// 30s doubled 20 times stays far inside TimeSpan range, so the shift and multiply cannot
    /// overflow however many failures accumulate.
    /// </summary>
    private const int MaxBackoffExponent = 20;

    /// <summary>Schedule the next normal renewal: <c>refresh_after</c> minus a uniform jitter.</summary>
    public static RenewalScheduleState ScheduleNormalRenewal(DateTimeOffset refreshAfter, IJitterSource jitter)
    {
        System.ArgumentNullException.ThrowIfNull(jitter);
        // Ratio in [0,1) gives an offset of 0 up to just under 5 minutes, so renewal always lands
        // at or before refreshAfter.
        var offset = NormalRenewalJitterWindow * jitter.NextRatio();
        // A successful schedule resets the consecutive failure count to zero.
        return new RenewalScheduleState(0, refreshAfter - offset);
    }

    /// <summary>
    /// Record one transient failure and schedule the retry. A server supplied <c>Retry-After</c>
    /// wins outright; otherwise capped exponential backoff with jitter is used. Transient
    /// failures never invalidate the lease by themselves; that is
    /// <see cref="LicenseStateMachine"/>'s job against the offline grace deadline.
    /// </summary>
    public static RenewalScheduleState RecordTransientFailure(
        RenewalScheduleState previous,
        DateTimeOffset now,
        TimeSpan? retryAfter,
        IJitterSource jitter)
    {
        System.ArgumentNullException.ThrowIfNull(previous);
        System.ArgumentNullException.ThrowIfNull(jitter);
        var failures = previous.ConsecutiveTransientFailures + 1;
        // A negative Retry-After is clamped to zero, meaning retry immediately rather than in the
        // past.
        var wait = retryAfter is { } hint
            ? (hint < TimeSpan.Zero ? TimeSpan.Zero : hint)
            : ExponentialBackoffWithJitter(failures, jitter);
        return new RenewalScheduleState(failures, now + wait);
    }

    private static TimeSpan ExponentialBackoffWithJitter(int consecutiveFailures, IJitterSource jitter)
    {
        // Doubled per failure, capped at MaxBackoff; the exponent cap just keeps the math safe.
        var exponent = Math.Min(consecutiveFailures - 1, MaxBackoffExponent);
        // Example: third failure gives exponent 2, so 30s times 4 is 2 minutes; from the eighth
        // failure the 1 hour cap applies.
        var ceiling = TimeSpanMin(MaxBackoff, BaseBackoff * (1L << exponent));

        // Jitter over [0.5, 1.0] of the ceiling so a herd of clients does not retry in lockstep.
        var ratio = 0.5 + 0.5 * jitter.NextRatio();
        return ceiling * ratio;
    }

    private static TimeSpan TimeSpanMin(TimeSpan a, TimeSpan b) => a < b ? a : b;
}
