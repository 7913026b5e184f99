namespace BelteRia.Domain.Sessions;

/// <summary>
/// One marker per principal. Writing replaces whatever was there: the most recent
/// successful authorization is the one the next connect should land on.
/// </summary>
public interface IShellSessionMarkerStore
{
    /// <summary>
    /// Replaces any marker for the same principal, so the most recent authorization is the one the
    /// next connect lands on.
    /// </summary>
    Task WriteAsync(ShellSessionMarker marker, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the marker and deletes it in one step. Deletion
    /// is not conditional on "still valid" — a consumed marker is gone whether or not it
    /// had gone stale, and returning a stale one while leaving it written would let it be
    /// found again by a later connect's sweep.
    /// </summary>
    Task<ShellSessionMarker?> ConsumeAsync(string principalSid, CancellationToken cancellationToken = default);

    /// <summary>
    /// Withdraws a principal's marker without consuming it.
    ///
    /// <para>
    /// For the come-back that hands the same principal a fresh marker rather than
    /// consuming the old one: the reconnect ticket is opaque to us and
    /// single-use, so the post-session redirect has to carry its own target — and the
    /// marker must go as part of issuing that one, or the redirect's consume lands on the
    /// session that was just ended.
    /// </para>
    /// </summary>
    Task ClearAsync(string principalSid, CancellationToken cancellationToken = default);
}
