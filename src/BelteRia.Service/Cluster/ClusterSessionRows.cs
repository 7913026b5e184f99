/*
 * Copies each connection the local session registry lists into a report row holding its connection
 * id, account, resource, client address and start time, and returns the rows read-only.
 */
using System.Collections.Concurrent;
using BelteRia.Contracts.Cluster;
using BelteRia.Service.Sessions;

namespace BelteRia.Service.Cluster;

/// <summary>This node's live connections as the rows a report to the cluster's control node carries.</summary>
internal static class ClusterSessionRows
{
    public static IReadOnlyList<ClusterSessionRow> Of(ActiveSessionRegistry sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);

        var rows = new List<ClusterSessionRow>();
        // An empty registry gives an empty list rather than null.
        rows.AddRange(sessions.List().Select(static session => new ClusterSessionRow(
            session.ConnectionId,
            session.AccountSid,
            session.AccountDisplayName,
            session.ResourceName,
            session.ClientAddress,
            session.StartedAtUtc)));

        return rows.AsReadOnly();
    }
}
