namespace BelteRia.Domain.Cluster;

/// <summary>
/// What this node is, within the cluster.
///
/// <para><see cref="Standalone"/> is a single node doing everything and owing nothing to
/// another node — the shape the solution has always had, and the default, so a node that
/// is never told about a cluster behaves exactly as before.</para>
/// </summary>
public enum ClusterRole
{
    /// <summary>
    /// Zero, so a node given no role behaves as Standalone.
    /// </summary>
    Standalone = 0,

    /// <summary>
    /// Holds sessions and hands their token to the Control Node to verify. Keeps no
    /// settings, users or encryption key of its own: asks the Control Node which account
    /// is allowed to connect, and is not allowed to connect until it has.
    /// </summary>
    AccessNode,

    /// <summary>
    /// The portal, the connection records and the settings. Holds the session-token
    /// keypair and answers Access Nodes about accounts.
    /// </summary>
    ControlNode,
}
