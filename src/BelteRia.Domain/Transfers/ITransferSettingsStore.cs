namespace BelteRia.Domain.Transfers;

/// <summary>
/// Where the transfer settings live: on the Control Node, in the same encrypted document
/// store that already holds branding and secure-session settings.
///
/// <para>Centralised rather than per Access Node because settings already are — branding
/// and the secure-session settings are Control Node state, reachable from every
/// Access Node — and an operator expects to set where customer uploads land once, not
/// node by node. Populated but unused off the Control Node, like the rest of it.</para>
///
/// <para>Reading takes the cancellation token through every step, matching the other
/// stores in this solution.</para>
/// </summary>
public interface ITransferSettingsStore
{
    /// <summary>
    /// Off the Control Node the store is populated but not used, so the settings that apply are the
    /// Control Node's.
    /// </summary>
    Task<TransferSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(TransferSettings settings, CancellationToken cancellationToken = default);
}
