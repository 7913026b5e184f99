namespace BelteRia.Application.Sessions;

/// <summary>
/// Represents an active interactive session assigned to a portal account.
/// </summary>
/// <param name="Tag">Tag string identifying the session.</param>
/// <param name="WindowsSessionId">
/// Windows session ID, or null when it is not known.
/// </param>
public sealed record PortalInteractiveSession(string Tag, int? WindowsSessionId);
