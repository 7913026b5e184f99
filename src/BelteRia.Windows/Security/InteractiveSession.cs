using System.Runtime.Versioning;

namespace BelteRia.Windows.Security;

/// <summary>
/// Coarse interactive-session state.
/// </summary>
[SupportedOSPlatform("windows")]
public enum InteractiveSessionState
{
    /// <summary>Session is being set up.</summary>
    Connecting,

    /// <summary>User is signing in.</summary>
    Authenticating,

    /// <summary>User is signed in.</summary>
    Active,

    /// <summary>Disconnected; session ID retained but desktop not rendering.</summary>
    Disconnected,

    /// <summary>Session is being torn down.</summary>
    Terminated,
}

/// <summary>
/// One interactive Windows session.
/// </summary>
/// <remarks>
/// <see cref="UserSid"/> may be null when no user is signed in to the session.
/// </remarks>
public sealed record InteractiveSession(
    int Id,
    InteractiveSessionState State,
    string? UserSid,
    string? ClientName);
