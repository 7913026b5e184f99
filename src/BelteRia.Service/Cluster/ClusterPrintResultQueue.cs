using BelteRia.Contracts.Cluster;
using BelteRia.Service.Printing;

namespace BelteRia.Service.Cluster;

/// <summary>
/// On the control node: the agents' answers to jobs that other nodes forwarded, held for the node
/// that sent each job until it polls <c>/api/cluster/print-results</c>.
/// </summary>
/// <remarks>A result is routed by the node SID recorded when the job was tracked, never by anything the agent says.</remarks>
public sealed class ClusterPrintResultQueue
{
    private readonly object gate = new();
    private readonly TimeProvider time;
    private readonly Dictionary<string, Tracked> tracked = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<ClusterPrintResult>> waiting = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TaskCompletionSource> signals = new(StringComparer.OrdinalIgnoreCase);

    public ClusterPrintResultQueue(TimeProvider time)
    {
        this.time = time;
    }

    /// <summary>Records which node a job came from; called before the job is sent, so no answer can arrive first.</summary>
    public void Track(string jobId, string nodeSid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeSid);

        var now = time.GetUtcNow();
        lock (gate)
        {
            // A job its sender's tracker has already given up on (and sent to the browser) is not
            // worth holding: its answer would change nothing, and a job never answered would stay.
            foreach (var stale in tracked.Where(entry => now - entry.Value.At > PrintJobTracker.DefaultTimeout).Select(entry => entry.Key).ToArray())
            {
                tracked.Remove(stale);
            }

            tracked[jobId] = new Tracked(nodeSid, now);
        }
    }

    /// <summary>
    /// An agent's answer. Queued for the node that sent the job, waking its poll; false for a job
    /// this queue is not tracking (unknown, already answered, or not forwarded by a node).
    /// </summary>
    public bool Deliver(string? jobId, bool printed, string? reason)
    {
        if (string.IsNullOrWhiteSpace(jobId))
        {
            return false;
        }

        lock (gate)
        {
            if (!tracked.Remove(jobId, out var job))
            {
                return false;
            }

            if (!waiting.TryGetValue(job.NodeSid, out var results))
            {
                waiting[job.NodeSid] = results = [];
            }

            results.Add(new ClusterPrintResult(jobId, printed, reason));

            if (signals.Remove(job.NodeSid, out var signal))
            {
                signal.TrySetResult();
            }
        }

        return true;
    }

    /// <summary>
    /// The node's waiting results at once, or, when there are none, the first that arrive within
    /// <paramref name="timeout"/>; an empty list when none do.
    /// </summary>
    public async Task<IReadOnlyList<ClusterPrintResult>> TakeAsync(string nodeSid, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeSid);

        Task arrived;
        lock (gate)
        {
            var ready = Drain(nodeSid);
            if (ready.Count > 0)
            {
                return ready;
            }

            // Polls of the same node share one signal; whichever drains first takes the results.
            if (!signals.TryGetValue(nodeSid, out var signal))
            {
                signals[nodeSid] = signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            arrived = signal.Task;
        }

        try
        {
            await arrived.WaitAsync(timeout, time, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Nothing came in; the node polls again.
        }

        lock (gate)
        {
            return Drain(nodeSid);
        }
    }

    private List<ClusterPrintResult> Drain(string nodeSid) =>
        waiting.Remove(nodeSid, out var results) ? results : [];

    private sealed record Tracked(string NodeSid, DateTimeOffset At);
}
