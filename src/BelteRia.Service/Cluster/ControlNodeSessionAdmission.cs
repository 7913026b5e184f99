using BelteRia.Contracts.Cluster;
using BelteRia.Domain.Cluster;
using BelteRia.Domain.Identity;
using BelteRia.Service.Licensing;
using BelteRia.Service.Sessions;
using Microsoft.Extensions.Logging;

namespace BelteRia.Service.Cluster;

/// <summary>
/// Session admission on an access node: the control node counts the cluster's seats and decides.
/// When it gives no answer (or cannot decide), <see cref="ControlNodeOutageRule"/> applies: an
/// administrator of this machine gets in through the service door, anyone else is refused.
/// </summary>
public sealed class ControlNodeSessionAdmission(
    IControlNodeClient controlNode,
    ActiveSessionRegistry sessions,
    ILocalAdministrators administrators,
    ILogger<ControlNodeSessionAdmission> logger) : ISessionAdmission
{
    public async Task<SessionAdmissionResult> EvaluateAsync(WindowsAccount account, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(account);

        // The request carries this node's sessions too: the control node replaces the node's last
        // report with them, so they must be all of them.
        var answer = await controlNode.RequestSeatAsync(
            new ClusterSeatRequest(Environment.MachineName, ClusterSessionRows.Of(sessions), account.Sid),
            cancellationToken).ConfigureAwait(false);

        var heard = answer?.Outcome switch
        {
            ClusterSeatResponse.Admitted => ControlNodeAnswer.Admitted,
            ClusterSeatResponse.Refused => ControlNodeAnswer.Refused,
            _ => ControlNodeAnswer.Unreachable,
        };

        // The administrator check is only needed when the control node did not decide.
        var decision = ControlNodeOutageRule.Decide(heard, heard == ControlNodeAnswer.Unreachable && administrators.Contains(account));
        switch (decision.Outcome)
        {
            case ControlNodeOutageOutcome.NotAnOutage:
                return new SessionAdmissionResult(true, $"seated by the control node: {answer!.ClusterSeated} of {answer.Allocated} concurrent users in session");

            case ControlNodeOutageOutcome.ServiceDoor:
                logger.LogWarning("The control node did not decide a seat for {Account} ({Sid}); admitted through the service door as an administrator of this machine.", account.DisplayName, account.Sid);
                return new SessionAdmissionResult(true, "the control node did not decide; admitted through the service door as a local administrator");

            case ControlNodeOutageOutcome.RefusedByControlNode:
                return new SessionAdmissionResult(false, $"refused by the control node: {answer?.Reason ?? "no reason given"}");

            default:
                return new SessionAdmissionResult(false, answer is null
                    ? "the control node did not answer, and only an administrator of this machine gets in while it is down"
                    : $"the control node could not decide ({answer.Reason ?? "no reason given"}), and only an administrator of this machine gets in");
        }
    }
}
