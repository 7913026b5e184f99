using BelteRia.Application.Security;
using BelteRia.Contracts.Cluster;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Security;

namespace BelteRia.Service.Cluster;

/// <summary>
/// An access node's calls to its control node over <c>/api/cluster</c>. A null or false answer
/// means the control node did not answer: callers decide what an outage means.
/// </summary>
public interface IControlNodeClient
{
    /// <summary>The control node's second-factor verdict for the account and code.</summary>
    Task<SecondFactorVerdict?> VerifySecondFactorAsync(WindowsAccount account, string? code, CancellationToken cancellationToken = default);

    /// <summary>The cluster's second-factor mode, and whether <paramref name="sid"/> is enrolled.</summary>
    Task<(SecondFactorMode Mode, bool Enrolled)?> SecondFactorStatusAsync(string? sid, CancellationToken cancellationToken = default);

    /// <summary>Hands an enrolment to the control node; true only when it recorded it.</summary>
    Task<bool> EnrolSecondFactorAsync(SecondFactorRegistration registration, CancellationToken cancellationToken = default);

    /// <summary>Reports this node's sessions (a request with no candidate); true when the control node took the report.</summary>
    Task<bool> ReportSeatsAsync(ClusterSeatRequest request, CancellationToken cancellationToken = default);

    /// <summary>Reports this node's sessions and asks for a seat for the request's candidate.</summary>
    Task<ClusterSeatResponse?> RequestSeatAsync(ClusterSeatRequest request, CancellationToken cancellationToken = default);

    /// <summary>The print agent the control node binds a session to; an empty answer binds nothing.</summary>
    Task<ClusterPrintBindingResponse?> ResolvePrintBindingAsync(ClusterPrintBindingRequest request, CancellationToken cancellationToken = default);

    /// <summary>Hands a print job to the control node's agent; true only when the agent received it.</summary>
    Task<bool> SendPrintJobAsync(ClusterPrintJob job, CancellationToken cancellationToken = default);

    /// <summary>The agents' answers to this node's jobs, waiting up to <see cref="ClusterProtocol.ResultsPollTimeout"/>.</summary>
    Task<ClusterPrintResults?> TakePrintResultsAsync(CancellationToken cancellationToken = default);
}
