namespace BelteRia.Service.Printing;

/// <summary>
/// How a print agent answered a request to bind its printers to a session.
/// </summary>
public enum BindingOutcome
{
    /// <summary>The user at the agent's computer allowed it.</summary>
    Allowed,

    /// <summary>The user at the agent's computer refused it.</summary>
    Denied,

    /// <summary>No answer came before the broker's timeout (or the caller gave up).</summary>
    TimedOut,

    /// <summary>The request could not be sent: the agent's connection is gone.</summary>
    AgentGone,
}
