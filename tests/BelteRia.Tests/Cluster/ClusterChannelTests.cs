/*
 * Tests for the control node's pure decisions and its seat registry. ClusterChannel.Decide maps
 * the node's role and the caller's verdict to a status and error code.
 * ClusterNodeAuthorization.Decide matches a caller against the allowed SID list.
 * ClusterSeatAdmission.Decide weighs licence status, the SIDs already seated across the cluster,
 * and a candidate. ClusterSeatRegistry keeps the latest session report from each node and counts
 * it only while it is fresh, measured on ManualClock.
 */
using BelteRia.Contracts.Cluster;
using BelteRia.Domain.Cluster;
using BelteRia.Domain.Identity;
using BelteRia.Licensing.State;
using BelteRia.Licensing.Time;
using BelteRia.Service.Cluster;
using BelteRia.Tests.Application;

namespace BelteRia.Tests.Cluster;

public sealed class ClusterChannelTests
{
    private const string NodeSid = "S-1-5-21-1-2-3-2001";
    private const string NodeGroupSid = "S-1-5-21-1-2-3-3001";

    [Theory]
    [InlineData(ClusterRole.Standalone, ClusterNodeVerdict.Authorized, false, 404, "not-a-control-node")]
    [InlineData(ClusterRole.AccessNode, ClusterNodeVerdict.NotAuthenticated, false, 404, "not-a-control-node")]
    [InlineData(ClusterRole.ControlNode, ClusterNodeVerdict.NotAuthenticated, false, 401, "not-authenticated")]
    [InlineData(ClusterRole.ControlNode, ClusterNodeVerdict.NotAnAccessNode, false, 403, "not-a-cluster-node")]
    [InlineData(ClusterRole.ControlNode, ClusterNodeVerdict.Authorized, true, 200, "")]
    public void Channel_is_the_control_nodes_and_only_for_allowed_nodes(ClusterRole role, ClusterNodeVerdict verdict, bool allows, int status, string error)
    {
        // Any role other than ControlNode answers 404 whatever the verdict, and only an authorized
        // caller on a control node passes with 200.
        Assert.Equal(new ClusterChannelOutcome(allows, status, error), ClusterChannel.Decide(role, verdict));
    }

    [Theory]
    [InlineData(null, new[] { NodeSid }, ClusterNodeVerdict.NotAuthenticated)]
    [InlineData(NodeSid, new[] { " s-1-5-21-1-2-3-2001 " }, ClusterNodeVerdict.Authorized)]
    [InlineData(NodeSid, new[] { NodeGroupSid }, ClusterNodeVerdict.Authorized)]
    [InlineData(NodeSid, new[] { "S-1-5-21-1-2-3-2002", "" }, ClusterNodeVerdict.NotAnAccessNode)]
    [InlineData(NodeSid, new string[0], ClusterNodeVerdict.NotAnAccessNode)]
    public void Node_is_its_own_or_a_group_sid_on_the_list(string? callerSid, string[] allowed, ClusterNodeVerdict expected)
    {
        var caller = callerSid is null
            ? null
            : new WindowsAccount { Sid = callerSid, SamAccountName = "NODE1$", SecurityIdentifiers = new HashSet<string> { callerSid, NodeGroupSid } };

        Assert.Equal(expected, ClusterNodeAuthorization.Decide(caller, allowed));
    }

    [Theory]
    [InlineData(false, 5ul, "S-1", "refused", "manager says no")]
    [InlineData(true, null, "S-3", "undecided", "the licence names no concurrent-user allocation")]
    [InlineData(true, 3ul, "S-3", "admitted", null)]
    [InlineData(true, 2ul, "S-3", "refused", "all 2 concurrent-user seat(s) are in use")]
    [InlineData(true, 2ul, "s-2", "admitted", null)]
    public void Seat_follows_the_licence_over_the_whole_cluster(bool admits, ulong? allocated, string candidate, string outcome, string? reason)
    {
        // The licence's own refusal reason is set only when it does not admit; the last argument
        // is the concurrent-user allocation.
        var status = new LicenseStatus(LicenseState.Active, admits, admits ? null : "manager says no", DateTimeOffset.UnixEpoch, TimeContinuity.Anchored, allocated);
        // Case-insensitive, so candidate "s-2" is found as seated and admitted even when the 2
        // allocated seats are both in use.
        var seated = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "S-1", "S-2" };

        var answer = ClusterSeatAdmission.Decide(status, seated, candidate);

        // The third field is the 2 SIDs already seated and the fourth the allocation, 0 when the
        // licence names none.
        Assert.Equal(new ClusterSeatResponse(outcome, reason, 2, (long)(allocated ?? 0)), answer);
    }

    [Fact]
    public void Registry_counts_a_report_only_while_it_is_fresh_and_the_latest_replaces_it()
    {
        var clock = new ManualClock();
        var registry = new ClusterSeatRegistry(clock);
        // NODE1's rows hold S-1 in two spellings and one row with an empty SID.
        registry.Report(NodeSid, "NODE1", [Row("c1", "S-1"), Row("c2", "s-1"), Row("c3", "")]);
        registry.Report("S-5-21-9", "NODE2", [Row("c4", "S-2")]);

        clock.Now += ClusterSeatRegistry.Freshness - TimeSpan.FromTicks(1);
        // Seated counts S-1 once across both spellings and leaves out the row with the empty SID.
        Assert.Equal(["S-1", "S-2"], registry.Seated().Order());
        Assert.Equal(3, registry.ActiveSessions);

        // The lower-cased node SID replaces NODE1's earlier report, so the node key ignores case.
        registry.Report(NodeSid.ToLowerInvariant(), "NODE1", []);
        // One more tick brings NODE2's report to exactly Freshness old, which no longer counts as
        // fresh.
        clock.Now += TimeSpan.FromTicks(1);

        // NODE2's report is now exactly two minutes old, and NODE1's latest report holds nothing.
        Assert.Empty(registry.Seated());
        // Only NODE1's fresh but empty report remains counted.
        Assert.Equal(1, registry.FreshNodes);
        Assert.Empty(registry.Sessions());
    }

    private static ClusterSessionRow Row(string connectionId, string sid) =>
        new(connectionId, sid, "user", "desktop", "127.0.0.1", DateTimeOffset.UnixEpoch);
}
