/*
 * Turns a Control Node's answer into an outage decision, and opens the service door only to a
 * machine administrator when the Control Node cannot be reached.
 */
namespace BelteRia.Domain.Cluster;

public static class ControlNodeOutageRule
{
    /// <summary>
    /// Only an Unreachable answer consults isMachineAdministrator, so an explicit refusal stays a
    /// refusal even for an administrator.
    /// </summary>
    public static ControlNodeOutageDecision Decide(
        ControlNodeAnswer answer,
        bool isMachineAdministrator) => answer switch
        {
            ControlNodeAnswer.Admitted => new ControlNodeOutageDecision(
                ControlNodeOutageOutcome.NotAnOutage),

            ControlNodeAnswer.Refused => new ControlNodeOutageDecision(
                ControlNodeOutageOutcome.RefusedByControlNode),

            ControlNodeAnswer.Unreachable => isMachineAdministrator
                ? new ControlNodeOutageDecision(ControlNodeOutageOutcome.ServiceDoor)
                : new ControlNodeOutageDecision(
                    ControlNodeOutageOutcome.RefusedNotAnAdministrator),

            // Any other answer is treated as a refusal by the Control Node.
            _ => new ControlNodeOutageDecision(ControlNodeOutageOutcome.RefusedByControlNode)
        };
}
