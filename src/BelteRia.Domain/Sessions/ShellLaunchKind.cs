namespace BelteRia.Domain.Sessions;

/// <summary>
/// What to have the Connection Agent launch in the user's session once the transport is up.
/// Never a command the browser supplied: the desklet maps a remote-access job's action to one
/// of these, and the agent maps the kind to an executable and arguments of its own holding.
/// </summary>
public enum ShellLaunchKind
{
    /// <summary>
    /// Only these kinds reach the agent; the agent maps each to an executable it holds itself.
    /// </summary>
    Application = 0,
    /// <summary>
    /// Desktop launches the full shell rather than a single published application.
    /// </summary>
    Desktop,

    /// <summary>
    /// No application is published for the request. Signed in with nothing to run it in is
    /// worse than either: it looks connected, and nobody asked for a shell.
    /// </summary>
    FailClosed,
}
