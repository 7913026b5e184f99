using BelteRia.Domain.Identity;
using BelteRia.Licensing.State;
using BelteRia.Service.Cluster;
using BelteRia.Service.Sessions;

namespace BelteRia.Service.Licensing;

/// <summary>
/// Session admission on a standalone or control node: the licence's concurrent users, counted over the
/// accounts that have sessions now; and when the licence admits nothing, the service door, which lets in
/// only this machine's local administrators. On a control node the seats its access nodes report count
/// too.
/// </summary>
public sealed class LicensedSessionAdmission : ISessionAdmission
{
    private readonly ILicenseStatusSource licence;
    private readonly ActiveSessionRegistry sessions;
    private readonly ILocalAdministrators administrators;
    private readonly ClusterSeatRegistry? clusterSeats;

    public LicensedSessionAdmission(
        ILicenseStatusSource licence,
        ActiveSessionRegistry sessions,
        ILocalAdministrators administrators,
        ClusterSeatRegistry? clusterSeats = null)
    {
        ArgumentNullException.ThrowIfNull(licence);
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(administrators);

        this.licence = licence;
        this.sessions = sessions;
        this.administrators = administrators;
        this.clusterSeats = clusterSeats;
    }

    public async Task<SessionAdmissionResult> EvaluateAsync(WindowsAccount account, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(account);

        var status = await this.licence.GetStatusAsync(cancellationToken).ConfigureAwait(false);

        if (!status.AdmitsNewSessions)
        {
            var state = status.ManagerReason is null ? status.State.ToString() : $"{status.State} ({status.ManagerReason})";

            return this.administrators.Contains(account)
                ? new SessionAdmissionResult(true, $"the licence admits no new sessions ({state}); admitted through the service door as a local administrator")
                : new SessionAdmissionResult(false, $"the licence admits no new sessions: {state}");
        }

        if (string.IsNullOrWhiteSpace(account.Sid))
        {
            return new SessionAdmissionResult(false, "the account has no SID to count against the licence");
        }

        // A seat is an account with a session, however many sessions it has.
        var seated = this.sessions.List().Select(session => session.AccountSid).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (this.clusterSeats is not null)
        {
            seated.UnionWith(this.clusterSeats.Seated());
        }

        var allocated = status.AllocatedConcurrentUsers ?? 0;

        return ConcurrentUserAdmission.CanAdmit(seated, allocated, account.Sid)
            ? new SessionAdmissionResult(true, $"licensed: {seated.Count} of {allocated} concurrent users in session")
            : new SessionAdmissionResult(false, $"all {allocated} licensed concurrent users are in session");
    }
}
