namespace BelteRia.Domain.Cluster;

/// <summary>
/// What the Control Node answered when this node tried to ask which accounts are
/// allowed to connect.
///
/// <para>Three outcomes, kept apart because they are not the same failure and a node
/// that decides differently about them is the mistake this solution has had before:
/// treating "could not reach" as "not allowed" locks every user out the moment the
/// Control Node is down.</para>
/// </summary>
public enum ControlNodeAnswer
{
    /// <summary>
    /// Authenticated at the Control Node, and the account is in its allowed list.
    /// Treated like any other answer the node gives: once this arrives it is trusted
    /// until contacted again.
    /// </summary>
    Admitted,

    /// <summary>
    /// The Control Node answered and the account is not allowed to connect — includes
    /// "nobody has signed in to the Control Node at all". This is the only outcome that
    /// authorises nobody.
    /// </summary>
    Refused,

    /// <summary>
    /// The Control Node did not answer: down, unreachable, or this node is one that has
    /// not yet admitted the control node (a first connection is never trusted blindly).
    /// Connecting is not refused on its account, but connection records cannot safely be
    /// transferred without the Control Node, so the desklet stays connected and holds
    /// transfers for replay rather than keeping two records that will disagree.
    /// </summary>
    Unreachable,
}
