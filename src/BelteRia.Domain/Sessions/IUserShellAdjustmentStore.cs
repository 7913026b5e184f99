namespace BelteRia.Domain.Sessions;

/// <summary>
/// One standing record per adjusted account. Recording again refreshes it rather than
/// duplicating, because only one fallback per account is reversible.
/// </summary>
public interface IUserShellAdjustmentStore
{
    /// <summary>
    /// Lists every account whose shell was adjusted; one record per principal SID, because only one
    /// fallback per account is reversible.
    /// </summary>
    Task<IReadOnlyList<UserShellAdjustment>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>Null when there is no adjustment to revert.</summary>
    Task<UserShellAdjustment?> FindAsync(string principalSid, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces any existing record for the same SID.
    /// </summary>
    Task RecordAsync(UserShellAdjustment adjustment, CancellationToken cancellationToken = default);

    Task ForgetAsync(string principalSid, CancellationToken cancellationToken = default);
}
