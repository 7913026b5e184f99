using BelteRia.Application.Sessions;
using BelteRia.Windows.Security;
using Microsoft.Extensions.Logging;

namespace BelteRia.Service.Sessions;

/// <summary>
/// Enumerates and logs off interactive sessions through Remote Desktop Services.
/// </summary>
public sealed class WindowsInteractiveSessions : IInteractiveSessions
{
    /// <inheritdoc/>
    public IReadOnlyList<InteractiveSession> List() => InteractiveSessions.List();

    /// <inheritdoc/>
    public void LogOff(int sessionId) => InteractiveSessions.LogOff(sessionId);
}
