namespace BelteRia.Domain.Cluster;

/// <summary>
/// What the Control Node answers when an Access Node asks whether it may take
/// remote connections.
///
/// <para>Three outcomes, and they are kept apart deliberately rather than collapsing the
/// last two into "no": an Access Node that cannot be admitted needs to say which thing
/// is wrong — with Windows authentication nobody signs in against it, so how does anyone
/// learn it has been caught? — while still taking nothing in.</para>
/// </summary>
public enum ClusterNodeVerdict
{
    /// <summary>Authenticated, and its account is in the allowed list.</summary>
    Authorized,

    /// <summary>
    /// The question did not arrive with a Windows server session — over plain HTTP, or
    /// anonymous. The request is refused, not the node; an operator looking at this should
    /// read "the Control Node had not enabled Windows authentication" before reading
    /// "the node is unauthorised".
    /// </summary>
    NotAuthenticated,

    /// <summary>
    /// Signed in, but its account is not in the allowed list. Answered by Windows rather
    /// than by matching names: a name-based check quietly misses SAM-style
    /// accounts and anything the directory renders differently at the IIS end.
    /// </summary>
    NotAnAccessNode,
}
