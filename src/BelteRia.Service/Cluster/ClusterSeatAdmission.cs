using BelteRia.Contracts.Cluster;
using BelteRia.Licensing.State;

namespace BelteRia.Service.Cluster;

/// <summary>
/// The control node's answer to a seat request: the licence's concurrent-user allocation against
/// the accounts seated across the whole cluster.
/// </summary>
public static class ClusterSeatAdmission
{
    public static ClusterSeatResponse Decide(LicenseStatus status, IReadOnlySet<string> seated, string candidateSid)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(seated);

        if (!status.AdmitsNewSessions)
        {
            return Answer(ClusterSeatResponse.Refused, status.ManagerReason ?? $"the licence admits no new sessions ({status.State})", seated, status);
        }

        // Without an allocation the control node cannot count, so it says so rather than refuse.
        if (status.AllocatedConcurrentUsers is not { } allocated)
        {
            return Answer(ClusterSeatResponse.Undecided, "the licence names no concurrent-user allocation", seated, status);
        }

        return ConcurrentUserAdmission.CanAdmit(seated, allocated, candidateSid)
            ? Answer(ClusterSeatResponse.Admitted, null, seated, status)
            : Answer(ClusterSeatResponse.Refused, $"all {allocated} concurrent-user seat(s) are in use", seated, status);
    }

    private static ClusterSeatResponse Answer(string outcome, string? reason, IReadOnlySet<string> seated, LicenseStatus status) =>
        new(outcome, reason, seated.Count, (long)Math.Min(status.AllocatedConcurrentUsers ?? 0, (ulong)long.MaxValue));
}
