using System.IO;
using System.Security.Principal;
using BelteRia.Application.Security;
using BelteRia.Contracts.Cluster;
using BelteRia.Domain.Cluster;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Security;
using BelteRia.Licensing.State;
using BelteRia.Printing.Protocol;
using BelteRia.Service.Cluster;
using BelteRia.Service.Configuration;
using BelteRia.Service.Licensing;
using BelteRia.Service.Printing;
using BelteRia.Windows.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BelteRia.Service.Api;

/// <summary>
/// The cluster's control channel.
///
/// The control node owns licences, seat counting and print dispatch; the access node owns
/// browsers and sign-in. Both run the same binary — which machine serves these endpoints is
/// decided by the <b>Role</b> setting, and a request here on the wrong one is refused.
///
/// <para>Authentication is Negotiate, on the machine account. Its only question here is
/// <i>is an Qualavo node</i> — for which <see cref="ClusterNodeAuthorization"/> has one rule, the
/// configured list of allowed node SIDs. The caller being a node proves the hop, not the
/// user.</para>
/// </summary>
public static class ClusterEndpoints
{
    /// <summary>
    /// Every logger created by these endpoints uses this category, so one filter rule raises or
    /// silences the whole control channel.
    /// </summary>
    public const string LogCategory = "BelteRia.Cluster";

    /// <summary>Where the calling node's account rides along from the authorising filter.</summary>
    private const string CallerKey = "BelteRia.Cluster.Caller";

    public static void MapCluster(this IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        // The filter is on the group, so every route mapped below runs only after
        // AuthorizeNodeAsync has admitted the caller and stored it under CallerKey.
        var group = endpoints
            .MapGroup("/api/cluster")
            .AddEndpointFilter(AuthorizeNodeAsync);

        group.MapGet("/hello", (HttpContext context) =>
            // The hello itself proves the hop — reaching it past the authorising filter means
            // a control node answered with a node this machine will talk to.
            Results.Json(
                new ClusterHelloResponse(1, Environment.MachineName),
                ClusterProtocol.Json));

        group.MapPost("/seats", ReportSeatsAsync);

        group.MapPost("/second-factor",
            async (ClusterSecondFactorRequest request, [FromServices] ISecondFactorGate gate,
                CancellationToken cancellationToken) =>
            {
                var verdict = await gate.InspectAsync(Describe(request), request.Code, cancellationToken).ConfigureAwait(false);
                return Results.Json(
                    new ClusterSecondFactorResponse(verdict.ToString()),
                    ClusterProtocol.Json);
            });

        group.MapPost("/second-factor/status",
            async (ClusterSecondFactorRequest request, [FromServices] ISecondFactorGate gate,
                CancellationToken cancellationToken) =>
            {
                var mode = await gate.ModeAsync(cancellationToken).ConfigureAwait(false);

                // A blank sid is reported as not enrolled without asking the gate, so a status
                // probe with no account never reaches enrolment storage.
                var enrolled = !string.IsNullOrWhiteSpace(request.Sid)
                    && await gate.IsEnrolledAsync(request.Sid, cancellationToken).ConfigureAwait(false);

                return Results.Json(
                    new ClusterSecondFactorStatus(mode.ToString(), enrolled),
                    ClusterProtocol.Json);
            });

        group.MapPost("/second-factor/enrol",
            async (ClusterSecondFactorEnrolment enrolment, [FromServices] ISecondFactorGate gate,
                CancellationToken cancellationToken) =>
            {
                // A secret that is not valid base64 throws here before EnrolAsync runs, so nothing
                // is stored for a malformed enrolment.
                await gate.EnrolAsync(new SecondFactorRegistration
                {
                    Sid = enrolment.Sid,
                    AccountDisplayName = enrolment.DisplayName,
                    Secret = Convert.FromBase64String(enrolment.Secret),
                    EnrolledAtUtc = enrolment.EnrolledAtUtc,
                }, cancellationToken).ConfigureAwait(false);

                // Confirms the enrolment only; the mode is not reported from here.
                return Results.Json(
                    new ClusterSecondFactorStatus(string.Empty, true),
                    ClusterProtocol.Json);
            });

        group.MapPost("/print-binding",
            async (ClusterPrintBindingRequest request, [FromServices] ISessionPrintBindings bindings,
                CancellationToken cancellationToken) =>
            {
                var binding = await bindings.ResolveAsync(
                    request.ProposedAgentId, request.AccountSid, request.AccountDisplayName,
                    cancellationToken).ConfigureAwait(false);

                // No agent and no printers means "serve nothing", not "wait" — the control node
                // is authoritative, and a fallback would re-open the cross-user printing hole.
                return Results.Json(
                    binding is null
                        ? new ClusterPrintBindingResponse(string.Empty, string.Empty, Array.Empty<string>())
                        : new ClusterPrintBindingResponse(
                            binding.Agent.AgentId, binding.Agent.MachineName, binding.PrintersByDevice),
                    ClusterProtocol.Json);
            });

        group.MapPost("/print-job",
            ForwardPrintJobAsync);

        group.MapPost("/print-results",
            async (HttpContext context, [FromServices] ClusterPrintResultQueue results,
                CancellationToken cancellationToken) =>
            {
                // The filter stores the caller before any handler runs; this check still holds if
                // the route is ever served without that filter.
                var caller = Caller(context);
                if (caller is null)
                {
                    return Results.Json(new ClusterErrorResponse("not-authenticated"), ClusterProtocol.Json, statusCode: StatusCodes.Status401Unauthorized);
                }

                // Only this caller's own jobs — routed by the node's account, which this
                // request already proved.
                var delivered = await results.TakeAsync(caller.Sid, ClusterProtocol.ResultsPollTimeout, cancellationToken).ConfigureAwait(false);
                // An empty list is a normal answer: TakeAsync waits up to the poll timeout and the
                // node simply polls again.
                return Results.Json(new ClusterPrintResults(delivered), ClusterProtocol.Json);
            });
    }

    /// <summary>
    /// Forwards a browser's document to the control node, which owns the agents.
    ///
    /// <para>The route is the <b>caller's</b> account sid, not a thing the request body claims,
    /// so a result is only ever delivered to the node that relayed the job.</para>
    /// </summary>
    private static async Task<IResult> ForwardPrintJobAsync(
        ClusterPrintJob job, HttpContext context,
        [FromServices] ConnectedPrintAgents agents,
        [FromServices] ClusterPrintResultQueue results,
        [FromServices] ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var logger = loggerFactory.CreateLogger(LogCategory);

        var caller = Caller(context);
        if (caller is null)
        {
            return Results.Json(new ClusterErrorResponse("not-authenticated"), ClusterProtocol.Json, statusCode: StatusCodes.Status401Unauthorized);
        }

        // The agent has to be connected at this moment; no job is held here for one that might
        // come back later.
        var agent = agents.Find(job.AgentId);
        if (agent is null)
        {
            // Refused rather than queued: a job held for an agent that never reconnects leaves
            // its browser waiting for a result that will never arrive.
            logger.LogWarning(
                "Node {Node} sent print job {JobId} for agent {AgentId}, which is not connected. Refusing, so the document goes back to the browser.",
                caller.DisplayName, job.JobId, job.AgentId);

            return Results.Json(new ClusterErrorResponse("agent-not-connected"), ClusterProtocol.Json, statusCode: StatusCodes.Status409Conflict);
        }

        // Decoded only after the agent is found, so a job for a missing agent never allocates the
        // document.
        var pdf = Convert.FromBase64String(job.Pdf);

        // Tell the result queue which node the answer is for *before* the job is sent: the
        // result only ever names the job, so the node and its browser are looked up from here.
        results.Track(job.JobId, caller.Sid);

        // If sending fails, the job has already been tracked; the exception reaches the node and
        // no Accepted is returned.
        await agent.Connection.SendJobAsync(
            new GatewayMessage { Kind = "job", JobId = job.JobId, Printer = job.Printer, Bytes = pdf.Length },
            pdf,
            cancellationToken).ConfigureAwait(false);

        logger.LogDebug(
            "Forwarded print job {JobId} from node {Node} to agent {AgentId} ({Bytes} bytes).",
            job.JobId, caller.DisplayName, job.AgentId, pdf.Length);

        // Accepted means the agent received the job, not that it printed; the outcome reaches the
        // node later through /print-results.
        return Results.Accepted();
    }

    /// <summary>
    /// Sessions, not printers: a browser can hold more than one printer, but it holds exactly
    /// one gateway connection. Counting printers would let one person outnumber the licence;
    /// counting sessions cannot.
    /// </summary>
    private static async Task<IResult> ReportSeatsAsync(
        ClusterSeatRequest request, HttpContext context,
        [FromServices] ClusterSeatRegistry seats,
        [FromServices] ILicenseStatusSource licenseStatus,
        [FromServices] ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var caller = Caller(context);
        if (caller is null)
        {
            return Results.Json(new ClusterErrorResponse("not-authenticated"), ClusterProtocol.Json, statusCode: StatusCodes.Status401Unauthorized);
        }

        // The node's report is recorded before the admission check, so Seated() below already
        // includes this node's latest session count.
        seats.Report(caller.Sid, request.NodeName, request.Sessions);

        // With no candidate the request is only a heartbeat that updates the registry, and no
        // licence lookup is made.
        if (string.IsNullOrWhiteSpace(request.CandidateSid))
        {
            return Results.NoContent();
        }

        var status = await licenseStatus.GetStatusAsync(cancellationToken).ConfigureAwait(false);

        // Decided on the number of people holding a seat, not the number of nodes relaying
        // for them.
        var outcome = ClusterSeatAdmission.Decide(status, seats.Seated(), request.CandidateSid);

        var logger = loggerFactory.CreateLogger(LogCategory);

        if (outcome.Outcome == "admitted")
        {
            logger.LogDebug(
                "Seated {Candidate} for node {Node}; {Seated} of {Allocated} cluster seat(s).",
                request.CandidateSid, caller.DisplayName, outcome.ClusterSeated, outcome.Allocated);
        }
        else
        {
            logger.LogWarning(
                "Answered \"{Outcome}\" to node {Node} for {Candidate}: {Reason}. {Seated} of {Allocated} cluster seat(s) in use across {Nodes} node(s).",
                outcome.Outcome, caller.DisplayName, request.CandidateSid,
                outcome.Reason ?? "no reason", outcome.ClusterSeated, outcome.Allocated, seats.FreshNodes);
        }

        // Refusals also return 200 with the outcome in the body; the node reads Outcome rather
        // than the status code.
        return Results.Json(outcome, ClusterProtocol.Json);
    }

    /// <summary>What was checked, as the named account the cluster speaks in.</summary>
    private static WindowsAccount Describe(ClusterSecondFactorRequest request) =>
        new WindowsAccount
        {
            Sid = request.Sid,
            DomainName = string.Empty,
            SamAccountName = request.DisplayName,
        };

    /// <summary>
    /// Null when the filter stored nothing, or stored something that is not a WindowsAccount.
    /// </summary>
    private static WindowsAccount? Caller(HttpContext context) =>
        context.Items.TryGetValue(CallerKey, out var caller) ? caller as WindowsAccount : null;

    /// <summary>
    /// Lets the request through only if it came from an Qualavo cluster node, on the role that
    /// serves this channel.
    ///
    /// <para>Authenticated first (the question has to be asked of <i>someone</i>, so it is
    /// asked of the connection); authorised second. <see cref="ClusterChannel.Decide"/> is the
    /// whole of the rule, so it is tested directly rather than through this bridge.</para>
    /// </summary>
    private static async ValueTask<object?> AuthorizeNodeAsync(
        EndpointFilterInvocationContext invocation, EndpointFilterDelegate next)
    {
        var context = invocation.HttpContext;
        var configuration = context.RequestServices.GetRequiredService<IOptions<BelteRiaOptions>>().Value;
        var logger = context.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger(LogCategory);

        var role = configuration.Cluster.Role;

        // The caller is only described on the role that serves the channel; elsewhere the
        // refusal below needs no caller.
        var caller = role == ClusterRole.ControlNode
            ? WindowsAccountDescription.Describe(context.User.Identity as WindowsIdentity)
            : null;

        // Admission is decided even when caller is null; the channel decision combines it with the
        // role.
        var admitted = ClusterNodeAuthorization.Decide(caller, configuration.Cluster.AllowedNodeSids);

        var outcome = ClusterChannel.Decide(role, admitted);
        if (outcome.Allows)
        {
            // Allows implies an admitted, described caller, which is why the null-forgiving
            // operator is used here.
            logger.LogDebug("Cluster node {Node} called {Path}.", caller!.DisplayName, context.Request.Path);

            // Later handlers — notably the print-job forwarding route, which routes back a
            // result for this caller — need to know *who* asked, not just that someone did.
            context.Items[CallerKey] = caller;

            return await next(invocation).ConfigureAwait(false);
        }

        Explain(logger, outcome, caller, role, context.Request.Path);

        return Refuse(context, outcome);
    }

    /// <summary>
    /// How a refused node is answered.
    ///
    /// <para>The body stays. A node's control-channel client reads it.</para>
    ///
    /// <para>A 401 names the scheme, so the caller knows to answer with Negotiate.</para>
    /// </summary>
    internal static IResult Refuse(HttpContext context, ClusterChannelOutcome outcome)
    {
        // Only a 401 gets the challenge header; a 403 or a role refusal would not be fixed by
        // retrying with Negotiate.
        if (outcome.StatusCode == StatusCodes.Status401Unauthorized)
        {
            context.Response.Headers.WWWAuthenticate = "Negotiate";
        }

        return Results.Json(
            new ClusterErrorResponse(outcome.Error),
            ClusterProtocol.Json,
            statusCode: outcome.StatusCode);
    }

    /// <summary>
    /// Says <i>who</i> was refused and <i>why</i>, because from outside every refusal looks
    /// alike — including somebody who can reach the URL from the same domain with a working
    /// credential, which authorises nothing, by design.
    /// </summary>
    private static void Explain(
        ILogger logger, ClusterChannelOutcome outcome, WindowsAccount? caller, ClusterRole role, PathString path)
    {
        switch (outcome.Error)
        {
            case "not-a-control-node":
                logger.LogWarning(
                    "A cluster channel request reached {Path} on a node whose role is {Role}. The channel should not have been mapped here.",
                    path, role);
                break;

            case "not-authenticated":
                logger.LogDebug("A request to {Path} arrived without an authenticated identity.", path);
                break;

            // Any other error is taken to be an authenticated account that is not on the allowed
            // list, so the log names both the account and its SID.
            default:
                logger.LogWarning(
                    "{Caller} ({Sid}) authenticated and asked for {Path}, and is not a node of this cluster. Being in the same domain authorises nothing; add the SID to BelteRia:Cluster:AllowedNodeSids on the control node if this machine is meant to be an access node.",
                    caller?.DisplayName ?? "(nobody)", caller?.Sid ?? "(none)", path);
                break;
        }
    }
}
