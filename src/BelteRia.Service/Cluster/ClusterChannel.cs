using BelteRia.Domain.Cluster;
using Microsoft.AspNetCore.Http;

namespace BelteRia.Service.Cluster;

/// <summary>
/// The whole rule of the cluster channel: it is served by the control node only, and there only to
/// an authenticated node on the allowed list.
/// </summary>
public static class ClusterChannel
{
    private static readonly ClusterChannelOutcome Allowed = new(true, StatusCodes.Status200OK, string.Empty);

    public static ClusterChannelOutcome Decide(ClusterRole role, ClusterNodeVerdict verdict)
    {
        // The role is asked first: on any other role the channel does not exist, whoever calls.
        if (role != ClusterRole.ControlNode)
        {
            return new ClusterChannelOutcome(false, StatusCodes.Status404NotFound, "not-a-control-node");
        }

        return verdict switch
        {
            ClusterNodeVerdict.Authorized => Allowed,
            ClusterNodeVerdict.NotAuthenticated => new ClusterChannelOutcome(false, StatusCodes.Status401Unauthorized, "not-authenticated"),
            // NotAnAccessNode, and any verdict this rule does not know, is refused as not a node.
            _ => new ClusterChannelOutcome(false, StatusCodes.Status403Forbidden, "not-a-cluster-node"),
        };
    }
}
