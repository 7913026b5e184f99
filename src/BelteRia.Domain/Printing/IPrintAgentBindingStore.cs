namespace BelteRia.Domain.Printing;

/// <summary>
/// Who has approved an Agent to act for their printers, and which Agent acts for whom.
///
/// <para>This is the revocable side of pairing. The token is what lets code phone home; whether a
/// given user's jobs go to a given Agent is a separate decision, reachable from the user side or
/// the admin side, and the admin side can override a choice in either direction.</para>
/// </summary>
public interface IPrintAgentBindingStore
{
    /// <summary>Whether this user has chosen this Agent — the answer the Agent polls for.</summary>
    Task<bool> IsConfirmedAsync(string agentId, string principalSid, CancellationToken cancellationToken = default);

    /// <summary>Records the user's choice. Idempotent: confirming twice leaves one row.</summary>
    Task ConfirmAsync(string agentId, string principalSid, CancellationToken cancellationToken = default);

    /// <summary>Who has confirmed one Agent — behind "Linked users" on the Agents page.</summary>
    Task<IReadOnlyList<PrintAgentBinding>> ListForAgentAsync(
        string agentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The Agent removed: every association with it goes too, because a confirmation that
    /// outlives its Agent would mean nothing and would quietly point nowhere.
    /// </summary>
    Task<int> ForgetAgentAsync(string agentId, CancellationToken cancellationToken = default);
}
