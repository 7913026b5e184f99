using System.Collections.Concurrent;
using BelteRia.Application.Security;
using BelteRia.Contracts.Cluster;
using BelteRia.Domain.Cluster;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Security;
using BelteRia.Service.Licensing;
using Microsoft.Extensions.Logging;

namespace BelteRia.Service.Cluster;

/// <summary>The seats other nodes currently hold, kept in memory on the control node. A seat is a launched connection: it begins somewhere, counts,
/// and ends, so a record that outlived a node that died holding one would be a false refusal.</summary>
/// <remarks>Each node reports the connections it holds, keyed by node. A report only counts while it is fresh, so a node that stops reporting no
/// longer holds a seat forever.</remarks>
public sealed class ClusterSeatRegistry
{
    /// <summary>How long a report counts once it is made.</summary>
    public static readonly TimeSpan Freshness = TimeSpan.FromMinutes(2);

    private readonly TimeProvider clock;
    /// <summary>
    /// Keyed by node SID without regard to case, so a node that reports under a differently cased
    /// SID replaces its own entry instead of being counted twice.
    /// </summary>
    private readonly ConcurrentDictionary<string, NodeReport> reports = new(StringComparer.OrdinalIgnoreCase);

    public ClusterSeatRegistry(TimeProvider clock)
    {
        this.clock = clock;
    }

    /// <summary>How many nodes are currently reporting.</summary>
    public int FreshNodes => reports.Count(entry => IsFresh(entry.Value));

    /// <summary>Replaces a node's report with what it holds now.</summary>
    public void Report(string nodeSid, string nodeName, IReadOnlyList<ClusterSessionRow> sessions)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeSid);

        // Null sessions read as none, and rows with no account SID are dropped here, so Seated
        // never holds a null or blank account.
        var rows = (sessions ?? []).Where(static row => row is not null && !string.IsNullOrWhiteSpace(row.AccountSid)).ToArray();
        // Each report replaces the node's last one outright and restarts its freshness clock; a
        // blank node name falls back to the SID.
        reports[nodeSid] = new NodeReport(string.IsNullOrWhiteSpace(nodeName) ? nodeSid : nodeName, rows, clock.GetUtcNow());
    }

    /// <summary>Every connection any node still reports, paired with the node it is on.</summary>
    public IReadOnlyList<(string NodeName, ClusterSessionRow Session)> Sessions()
    {
        var all = new List<(string, ClusterSessionRow)>();
        foreach (var entry in reports)
        {
            if (!IsFresh(entry.Value))
            {
                continue;
            }

            foreach (var session in entry.Value.Sessions)
            {
                all.Add((entry.Value.NodeName, session));
            }
        }

        return all;
    }

    /// <summary>The accounts holding a seat across the whole cluster, each once. Reports that are no longer fresh are dropped on the way.</summary>
    public IReadOnlySet<string> Seated()
    {
        var seated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in reports)
        {
            if (!IsFresh(entry.Value))
            {
                // Removing while enumerating is allowed on a ConcurrentDictionary. A node that
                // reports again after this simply gets a new entry.
                reports.TryRemove(entry.Key, out _);
                continue;
            }

            // The set ignores case and duplicates, so an account holding connections on two nodes,
            // or two on one node, is one seat.
            seated.UnionWith(entry.Value.Sessions.Select(static session => session.AccountSid));
        }

        return seated;
    }

    /// <summary>Drops a node's report on the way down, so a node that stopped is not charged for that.</summary>
    public bool Forget(string nodeSid) => reports.TryRemove(nodeSid, out _);

    /// <summary>
    /// The bound is strict: a report exactly two minutes old is already stale. A report made at
    /// 10:00:00 counts until just before 10:02:00.
    /// </summary>
    private bool IsFresh(NodeReport report) => clock.GetUtcNow() - report.At < Freshness;

    /// <summary>Every connection a node currently reports, across every node that is still fresh.</summary>
    public int ActiveSessions
    {
        get
        {
            // This counts connections, not accounts, so it can exceed Seated().Count when one
            // account holds several connections.
            var total = 0;
            foreach (var entry in reports)
            {
                if (IsFresh(entry.Value))
                {
                    total += entry.Value.Sessions.Count;
                }
            }

            return total;
        }
    }

    private sealed record NodeReport(string NodeName, IReadOnlyList<ClusterSessionRow> Sessions, DateTimeOffset At);
}

/// <summary>The second factor for a launch that came in over a cluster's service door, verified on the control node.</summary>
/// <remarks>A node does not hold a second factor's secret: the control node does, so verifying one is a call, not a table read. If that call does not
/// get through, the decision is made by the pure <see cref="ControlNodeOutageRule"/>: an administrator of this machine proceeds on the account's
/// password alone, and loudly; anyone else is refused.</remarks>
public sealed class ClusterSecondFactorGate(IControlNodeClient controlNode, ILocalAdministrators administrators, ILogger<ClusterSecondFactorGate> logger)
    : ISecondFactorGate
{
    public async Task<SecondFactorVerdict> InspectAsync(WindowsAccount account, string? code, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);

        // A null verdict means the control node gave no answer. Any verdict it did give, including
        // a refusal, is returned unchanged and never reaches the outage rule.
        var verdict = await controlNode.VerifySecondFactorAsync(account, code, cancellationToken).ConfigureAwait(false);
        if (verdict is not null)
        {
            return verdict.Value;
        }

        // The answer is always Unreachable here, so only the administrator check decides the
        // outcome.
        var decision = ControlNodeOutageRule.Decide(ControlNodeAnswer.Unreachable, administrators.Contains(account));
        if (decision.SecondFactorSkipped)
        {
            // Logged as a warning so every launch that skipped the second factor shows up in the
            // log.
            logger.LogWarning("The control node is unreachable and {Account} ({Sid}) is an administrator of this machine, so the second factor was SKIPPED and the service door applies. This is the D-78 path: it exists so that an unreachable control node cannot lock out whoever comes to fix it.", account.DisplayName, account.Sid);
            return SecondFactorVerdict.Allowed;
        }

        logger.LogWarning("The control node is unreachable and the second factor cannot be verified for {Account}. Refusing: only an administrator of this machine gets in while the control node is down.", account.DisplayName);
        // The outage refusal is CouldNotVerify, which keeps it separate from a wrong code that the
        // control node itself rejected.
        return SecondFactorVerdict.CouldNotVerify;
    }

    /// <summary>The cluster's second factor mode, as its control node reports it; this node's own settings are never the thing that counts.</summary>
    /// <remarks>Unreadable is different from off: when the control node gives no answer this returns <see cref="SecondFactorMode.Unknown"/>.</remarks>
    public async Task<SecondFactorMode> ModeAsync(CancellationToken cancellationToken = default)
    {
        var status = await StatusAsync(sid: null, cancellationToken).ConfigureAwait(false);
        // No answer maps to Unknown rather than to a mode that is off, so callers can tell a
        // missing answer from the feature being disabled.
        return status?.Mode ?? SecondFactorMode.Unknown;
    }

    /// <summary>Whether <paramref name="sid"/> has one enrolled, as the control node records it.</summary>
    /// <remarks>No answer from the control node reads as not enrolled.</remarks>
    public async Task<bool> IsEnrolledAsync(string sid, CancellationToken cancellationToken = default)
    {
        var status = await StatusAsync(sid, cancellationToken).ConfigureAwait(false);
        // Comparing to true makes both a null status and an explicit false read as not enrolled.
        return status?.Enrolled == true;
    }

    /// <summary>Hands an enrolment to the control node and treats a no the same as no enrolment at all.</summary>
    /// <remarks>Nothing was recorded anywhere, so there is no second copy that has to be thrown away: the node that was asked never had the secret, and
    /// the account is not enrolled.</remarks>
    public async Task EnrolAsync(SecondFactorRegistration registration, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(registration);

        var recorded = await controlNode.EnrolSecondFactorAsync(registration, cancellationToken).ConfigureAwait(false);
        if (!recorded)
        {
            // A refusal is thrown rather than returned, so a caller cannot go on as if the
            // enrolment had been recorded.
            throw new InvalidOperationException("The control node did not accept the second factor enrolment. It was not recorded anywhere, and the account is still not enrolled.");
        }
    }

    private Task<(SecondFactorMode Mode, bool Enrolled)?> StatusAsync(string? sid, CancellationToken cancellationToken)
        => controlNode.SecondFactorStatusAsync(sid, cancellationToken);
}
