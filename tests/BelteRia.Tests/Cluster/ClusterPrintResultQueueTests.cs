/*
 * Tests for the queue that matches print results to the access node owning each job. Track ties a
 * job id to a node SID. Deliver accepts a result only for a job that is tracked and not yet taken.
 * TakeAsync hands a node its results, waiting up to the given time for one to arrive and answering
 * empty if none does.
 */
using BelteRia.Service.Cluster;

namespace BelteRia.Tests.Cluster;

public sealed class ClusterPrintResultQueueTests
{
    private const string NodeA = "S-1-5-21-1-2-3-2001";
    private const string NodeB = "S-1-5-21-1-2-3-2002";

    [Fact]
    public async Task A_waiting_poll_wakes_with_its_own_nodes_result()
    {
        var queue = new ClusterPrintResultQueue(TimeProvider.System);
        queue.Track("job-a", NodeA);
        queue.Track("job-b", NodeB);

        // Nothing is delivered yet, so the one-minute poll stays pending.
        var poll = queue.TakeAsync(NodeA, TimeSpan.FromMinutes(1), CancellationToken.None);
        Assert.False(poll.IsCompleted);

        // A result for NodeB's job does not wake NodeA's poll; only job-a's delivery on the next
        // line does.
        Assert.True(queue.Deliver("job-b", printed: true, reason: null));
        Assert.True(queue.Deliver("job-a", printed: false, reason: "paper jam"));

        var result = Assert.Single(await poll.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(new("job-a", false, "paper jam"), result);
        // The node SID matches ignoring case, and a zero wait returns what is already queued.
        Assert.Equal("job-b", Assert.Single(await queue.TakeAsync(NodeB.ToLowerInvariant(), TimeSpan.Zero, CancellationToken.None)).JobId);
    }

    [Fact]
    public async Task A_poll_with_nothing_arriving_answers_empty_and_unknown_or_repeated_results_are_not_taken()
    {
        var queue = new ClusterPrintResultQueue(TimeProvider.System);
        queue.Track("job-a", NodeA);
        Assert.True(queue.Deliver("job-a", printed: true, reason: null));
        // Taking the result ends the job's tracking, so delivering it again below is refused.
        await queue.TakeAsync(NodeA, TimeSpan.Zero, CancellationToken.None);

        Assert.False(queue.Deliver("job-a", printed: true, reason: null));
        Assert.False(queue.Deliver("never-tracked", printed: true, reason: null));
        Assert.False(queue.Deliver(null, printed: true, reason: null));
        // With nothing delivered, the poll returns empty once its 50 milliseconds pass.
        Assert.Empty(await queue.TakeAsync(NodeA, TimeSpan.FromMilliseconds(50), CancellationToken.None));
    }
}
