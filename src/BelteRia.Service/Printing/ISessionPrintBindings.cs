namespace BelteRia.Service.Printing;

/// <summary>
///   Looks up, and on first use establishes, the agent identity that belongs to a Windows account.
/// </summary>
public interface ISessionPrintBindings
{
    /// <summary>
    /// The proposed identifier applies only when the account has no binding yet; an established
    /// binding is returned instead.
    /// </summary>
    Task<SessionPrintBinding?> ResolveAsync(string? proposedAgentId, string accountSid, string accountDisplayName, CancellationToken cancellationToken = default);
}
