namespace BelteRia.Domain.Cluster;

/// <summary>
/// Why a cluster settings document is refused before anything is written.
///
/// <para>Refused whole, before any of it is applied: half a cluster's settings is not a
/// cluster, it is a node that thinks it is something it is not.</para>
/// </summary>
public enum ClusterSettingsRejection
{
    /// <summary>
    /// Zero means nothing was refused; every other member refuses the whole document before any
    /// part of it is applied.
    /// </summary>
    None = 0,

    /// <summary>An Access Node with no Control Node: it would have no way to learn who may connect.</summary>
    AccessNodeWithoutControlNode,

    /// <summary>A Control Node must not publish an address to itself.</summary>
    ControlNodeWithControlNodeAddress,

    /// <summary>A standalone node has no Control Node to address.</summary>
    StandaloneWithControlNodeAddress,

    /// <summary>The Control Node address travels the network: it must be HTTPS.</summary>
    ControlNodeAddressNotHttps,

    /// <summary>The Control Node is addressed by host alone; a path belongs to the portal, not here.</summary>
    ControlNodeAddressHasPath,

    /// <summary>Access Nodes with no allowed list: the Control Node would admit none of them.</summary>
    ControlNodeWithoutAllowedNodes,

    /// <summary>An allowed-node list the Control Node would never read is a decision nobody sees being made.</summary>
    AllowedNodesOutsideControlNode,

    /// <summary>
    /// An allowed node is named by its account SID; a value that does not parse as a SID is
    /// refused.
    /// </summary>
    AllowedNodeSidMalformed,

    /// <summary>
    /// A SID naming a group or well-known principal, rather than a node account, would admit more
    /// than intended, so it is refused.
    /// </summary>
    AllowedNodeSidTooBroad,

    /// <summary>
    /// A certificate pin is only read by an Access Node, so any other role carrying one is refused.
    /// </summary>
    CertificateThumbprintOutsideAccessNode,

    /// <summary>A pin is a SHA-256 or SHA-1 fingerprint: 64 or 40 hex characters, nothing else.</summary>
    CertificateThumbprintMalformed,
}
