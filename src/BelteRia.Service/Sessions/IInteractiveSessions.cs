using BelteRia.Windows.Security;

namespace BelteRia.Service.Sessions;

/// <summary>
///   How a request to start a session ended; each failure is kept distinct rather than collapsed into a
///   boolean.
/// </summary>
public enum SessionStartOutcome
{
    /// <summary>
    /// Every value after Started names a distinct reason the session was not started.
    /// </summary>
    Started,
    TicketInvalid,
    ResourceUnknown,
    NotAuthorized,
    ResourceDisabled,
    EngineUnavailable,
    LicenseUnavailable,
}

public interface IInteractiveSessions
{
    IReadOnlyList<InteractiveSession> List();

    /// <summary>
    /// Takes the session number as reported by List.
    /// </summary>
    void LogOff(int sessionId);
}

public interface IUserShell
{
    UserShellResult Read(string principalSid);

    bool ProfileExists(string principalSid);

    UserShellResult SetAgentShell(string principalSid, string agentCommandLine);

    /// <summary>
    /// Takes the shell value to put back, such as one captured earlier through Read; null puts
    /// back the default shell.
    /// </summary>
    UserShellResult Restore(string principalSid, string? originalShell);
}
