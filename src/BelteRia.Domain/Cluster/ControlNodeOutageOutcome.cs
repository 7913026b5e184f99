namespace BelteRia.Domain.Cluster;

/// <summary>
/// How an asked remote action was (or was not) carried out when the Control Node was
/// down. Recorded against the request for correlation with the Connection Service log;
/// reported to the signed-in user in human terms, never as a status code.
/// </summary>
public enum ControlNodeOutageOutcome
{
    /// <summary>
    /// Zero is the default, so a request with no recorded outage reads as not having been one.
    /// </summary>
    NotAnOutage = 0,
    ServiceDoor,
    RefusedByControlNode,
    RefusedNotAnAdministrator,
}
