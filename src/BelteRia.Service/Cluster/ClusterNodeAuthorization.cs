using BelteRia.Domain.Cluster;
using BelteRia.Domain.Identity;

namespace BelteRia.Service.Cluster;

/// <summary>
/// Whether a caller of the cluster channel is one of the cluster's nodes: its own SID, or the SID
/// of a group it belongs to (a domain group of node machine accounts), is on the allowed list.
/// </summary>
public static class ClusterNodeAuthorization
{
    public static ClusterNodeVerdict Decide(WindowsAccount? caller, IReadOnlyCollection<string> allowedNodeSids)
    {
        if (caller is null)
        {
            return ClusterNodeVerdict.NotAuthenticated;
        }

        // SecurityIdentifiers ignores case; the caller's own SID is checked as well in case the
        // description left it out of the set.
        var allowed = (allowedNodeSids ?? [])
            .Where(static sid => !string.IsNullOrWhiteSpace(sid))
            .Select(static sid => sid.Trim())
            .Any(sid => string.Equals(sid, caller.Sid, StringComparison.OrdinalIgnoreCase)
                || caller.SecurityIdentifiers.Contains(sid));

        return allowed ? ClusterNodeVerdict.Authorized : ClusterNodeVerdict.NotAnAccessNode;
    }
}
