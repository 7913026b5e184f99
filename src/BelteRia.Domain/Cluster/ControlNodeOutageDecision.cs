namespace BelteRia.Domain.Cluster;

/// <summary>What <see cref="ControlNodeOutageRule"/> decided for a sign-in.</summary>
public sealed record ControlNodeOutageDecision(ControlNodeOutageOutcome Outcome)
{
    /// <summary>True when the service door let an administrator in without the second factor.</summary>
    public bool SecondFactorSkipped => Outcome == ControlNodeOutageOutcome.ServiceDoor;
}
