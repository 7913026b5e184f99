using System.Collections.Concurrent;

namespace BelteRia.Service.Printing;

/// <summary>
/// Remembers the print jobs that a session has sent to its print agent and that have not been answered
/// yet, so that a job that never gets an answer is not lost.
///
/// Every job is registered here together with a fallback that delivers it to the browser instead.
/// Two things discharge a job. An answer from the agent discharges it: a job reported as printed is
/// done, and a job reported as not printed runs its fallback. An entry that has outlived its timeout
/// runs its fallback as well. A job is therefore never silently dropped.
/// </summary>
public sealed class PrintJobTracker : IDisposable
{
    /// <summary>
    /// How long a job may wait for the agent's answer before it is delivered to the browser instead.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(2);

    private readonly ConcurrentDictionary<string, Pending> pending = new(StringComparer.Ordinal);
    private readonly TimeProvider time;
    private readonly TimeSpan timeout;
    private readonly ITimer sweeper;
    private readonly ILogger<PrintJobTracker> logger;

    public PrintJobTracker(TimeProvider time, ILogger<PrintJobTracker> logger)
        : this(time, DefaultTimeout, logger)
    {
    }

    public PrintJobTracker(TimeProvider time, TimeSpan timeout, ILogger<PrintJobTracker> logger)
    {
        // A zero or negative timeout would expire every job at the first sweep.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero);

        this.time = time;
        this.timeout = timeout;
        this.logger = logger;

        // The sweep runs every 15 seconds, so a job can wait up to the timeout plus about one
        // period before its fallback runs. With the default of 2 minutes, that is up to roughly 2
        // minutes 15 seconds. Passing this as the timer state lets the callback stay static.
        sweeper = time.CreateTimer(
            static state => ((PrintJobTracker)state!).SweepExpired(),
            this,
            dueTime: TimeSpan.FromSeconds(15),
            period: TimeSpan.FromSeconds(15));
    }

    /// <summary>Jobs still waiting for an answer.</summary>
    public int Count => pending.Count;

    /// <summary>
    /// Remembers a job so that a silent agent does not lose it.
    /// Register first, send second, so that no answer can arrive before its job is known.
    /// </summary>
    public void Register(string jobId, Func<CancellationToken, Task> fallback)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        ArgumentNullException.ThrowIfNull(fallback);

        // The deadline is fixed at registration, measured on the injected clock.
        var entry = new Pending(fallback, ExpiresAt: time.GetUtcNow() + timeout);

        // A duplicate id throws instead of replacing the entry, because replacing it would drop
        // the first job's fallback.
        if (!pending.TryAdd(jobId, entry))
        {
            throw new InvalidOperationException($"A print job with id \"{jobId}\" is already waiting for a result.");
        }
    }

    /// <summary>
    /// The agent's answer. Returns whether the id was one of ours; an unknown id is ignored.
    ///
    /// <paramref name="printed"/> false is delivered exactly as a timeout would have been.
    /// </summary>
    public async Task<bool> CompleteAsync(
        string? jobId,
        bool printed,
        string? reason,
        CancellationToken cancellationToken = default)
    {
        // Unknown, blank, repeated and late ids all return false. An answer that arrives after the
        // sweep has already delivered the job is ignored, so the job is not delivered twice.
        if (string.IsNullOrWhiteSpace(jobId) || !pending.TryRemove(jobId, out var entry))
        {
            return false;
        }

        if (printed)
        {
            logger.LogInformation("Print job {JobId} came out on paper.", jobId);
            return true;
        }

        logger.LogWarning(
            "Print job {JobId} was not printed ({Reason}). Delivering it to the browser instead, "
            + "so the document is not lost.",
            jobId,
            reason ?? "no reason given");

        await InvokeFallbackAsync(jobId, entry, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Runs the fallback of every job that has outlived its timeout. Called by a periodic timer; the
    /// fallbacks are started without being awaited, and they never throw.
    /// </summary>
    public void SweepExpired()
    {
        var now = time.GetUtcNow();

        // Enumerating a ConcurrentDictionary while entries are removed is allowed. Entries added
        // during the loop may or may not be seen, and if missed they are caught by the next sweep.
        foreach (var (jobId, entry) in pending)
        {
            // TryRemove decides which path owns the job. Whichever of the sweep or CompleteAsync
            // removes the entry first runs its outcome, and the other finds nothing, so a fallback
            // runs at most once per registration.
            if (entry.ExpiresAt > now || !pending.TryRemove(jobId, out var expired))
            {
                continue; // not yet due, or an answer won the race for this one.
            }

            logger.LogWarning(
                "Print job {JobId} got no answer from the agent within {Timeout}. "
                + "Delivering it to the browser instead.",
                jobId,
                timeout);

            // Not awaited, so a slow browser delivery does not hold up the timer callback.
            // InvokeFallbackAsync catches every exception, so the discarded task never faults.
            _ = InvokeFallbackAsync(jobId, expired, CancellationToken.None);
        }
    }

    /// <summary>
    /// Runs a fallback. It must not throw into the caller, which is either a session or the sweep, so a
    /// failing fallback is logged and its document is lost.
    /// </summary>
    private async Task InvokeFallbackAsync(string jobId, Pending entry, CancellationToken cancellationToken)
    {
        try
        {
            await entry.Fallback(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "Print job {JobId} could not be delivered to the browser either. The document was lost.",
                jobId);
        }
    }

    public void Dispose() => sweeper.Dispose();

    private sealed record Pending(Func<CancellationToken, Task> Fallback, DateTimeOffset ExpiresAt);
}
