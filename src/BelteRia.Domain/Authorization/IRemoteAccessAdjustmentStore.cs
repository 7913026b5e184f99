namespace BelteRia.Domain.Authorization;

/// <summary>
/// One standing record per adjusted account. Recording again refreshes the fallback and the
/// casualty list rather than duplicating, because only one fallback per account is reversible.
/// </summary>
public interface IRemoteAccessAdjustmentStore
{
    /// <summary>
    /// Lists every standing adjustment; one entry per account, because recording again refreshes
    /// the existing record rather than adding a second.
    /// </summary>
    Task<IReadOnlyList<RemoteAccessAdjustment>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Keyed by the principal's SID, the same key RecordAsync and ForgetAsync use.
    /// </summary>
    Task<bool> ContainsAsync(string principalSid, CancellationToken cancellationToken = default);

    Task RecordAsync(RemoteAccessAdjustment adjustment, CancellationToken cancellationToken = default);

    Task ForgetAsync(string principalSid, CancellationToken cancellationToken = default);
}
