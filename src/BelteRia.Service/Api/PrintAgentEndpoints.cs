using System.Net.WebSockets;
using System.Text.Json;
using BelteRia.Domain.Printing;
using BelteRia.Printing.Protocol;
using BelteRia.Service.Cluster;
using BelteRia.Service.Printing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace BelteRia.Service.Api;

/// <summary>
/// The tunnel a <b>print agent</b> dials out on, and the one-time code a technician redeems to
/// stand one up.
/// </summary>
/// <remarks>
/// <para>
/// There are two doors here, and they do different jobs.
/// </para>
/// <para>
/// <b><see cref="EnrollPath"/></b> is a plain HTTP POST. An agent hits it <i>before</i> it can own a
/// socket – before it has a token – so it cannot prove anything its way. What it brings instead is
/// the enrolment code a <b>signed-in technician</b> was given (<see cref="EnrollmentCodeStore"/>
/// explains where that came from).
/// </para>
/// <para>
/// <b><c>/ws/print-agents</c></b> is the WebSocket. It authenticates with the agent's token and
/// nothing else.
/// </para>
/// </remarks>
public static class PrintAgentEndpoints
{
    /// <summary>The request that redeems an enrolment code and returns a token for the WebSocket.</summary>
    public const string EnrollPath = "/api/print-agents/enroll";

    public static void MapPrintAgents(this IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        endpoints.MapPost(EnrollPath, EnrollAsync);

        // GET is what a WebSocket upgrade requires; CONNECT is listed because over HTTP/2 an
        // extended CONNECT carries the WebSocket protocol.
        // Anything else is refused before a socket is accepted.
        endpoints.MapMethods("/ws/print-agents", new[] { "GET", "CONNECT" }, ConnectAsync);
    }

    private static async Task<IResult> EnrollAsync(
        [FromBody] EnrollPrintAgentRequest request,
        HttpContext context,
        [FromServices] EnrollmentCodeStore codes,
        [FromServices] IPrintAgentStore agents,
        [FromServices] ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var logger = loggerFactory.CreateLogger("BelteRia.PrintAgent.Enrollment");
        var origin = Origin(context);

        var machineName = (request.MachineName ?? string.Empty).Trim();
        // The machine name goes through the same rule as printer names; any result other than the
        // default value is a rejection.
        if (PrinterNameRule.Evaluate(machineName) != default)
        {
            logger.LogWarning("Print agent enrollment from {Origin} refused: the machine name is missing or not acceptable.", origin);
            return Results.BadRequest(new { error = "invalid-machine-name" });
        }

        // The code is redeemed only after the machine name passes, so a request with a bad name
        // does not use up a technician's one-time code.
        var rejection = codes.TryRedeem(request.Code, out var issuedBySid);
        if (rejection != default)
        {
            // One detail for all of them on the wire. The reason goes to the operator's log.
            logger.LogWarning("Print agent enrollment from {Origin} refused: {Rejection}.", origin, rejection);
            return Results.Json(new { error = "invalid-code" }, statusCode: StatusCodes.Status403Forbidden);
        }

        // Minted now, handed over exactly once, and never stored – only its hash is.
        var token = PrintAgentToken.Issue();
        // The non-null assertion relies on a successful redemption always yielding the
        // technician's SID.
        var agent = await agents
            .EnrollAsync(machineName, PrintAgentToken.Hash(token), issuedBySid!, cancellationToken)
            .ConfigureAwait(false);

        logger.LogInformation(
            "Print agent {AgentId} enrolled from {Origin} for machine \"{MachineName}\", authorised by {Sid}.",
            agent.Id, origin, machineName, issuedBySid);

        return Results.Ok(new EnrollPrintAgentResponse(agent.Id, token));
    }

    private static async Task ConnectAsync(
        HttpContext context,
        [FromServices] IPrintAgentStore agents,
        [FromServices] ConnectedPrintAgents connected,
        [FromServices] PrintJobTracker printJobs,
        [FromServices] ClusterPrintResultQueue? clusterResults,
        [FromServices] PrintBindingBroker bindings,
        [FromServices] TimeProvider time,
        [FromServices] ILoggerFactory loggerFactory)
    {
        var logger = loggerFactory.CreateLogger("BelteRia.PrintAgent.Tunnel");
        var origin = Origin(context);

        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        // Insisted on. It means nothing by itself, but refusing a connection that did not come
        // from our own agent costs nothing and keeps this door to one client.
        if (!context.WebSockets.WebSocketRequestedProtocols.Contains("qualavo-print-agent", StringComparer.Ordinal))
        {
            logger.LogWarning("Print agent connection from {Origin} refused: the client did not request the \"{SubProtocol}\" subprotocol.", origin, "qualavo-print-agent");
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        // A missing header gives an empty string, which the lookup treats the same as an unknown
        // token, so all three cases end in the same 401.
        var requestToken = context.Request.Headers["X-Qualavo-Print-Agent"].ToString();
        var agent = await agents.FindByTokenAsync(requestToken, context.RequestAborted).ConfigureAwait(false);
        if (agent is null)
        {
            // Unknown, revoked and missing are not distinguished – the caller gets nothing more
            // useful from being told which.
            logger.LogWarning("Print agent connection from {Origin} refused: unknown, revoked or missing token.", origin);
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        // The socket is accepted only after the subprotocol and token checks, so a refused caller
        // gets a plain HTTP status and never an open socket.
        using var socket = await context.WebSockets.AcceptWebSocketAsync("qualavo-print-agent").ConfigureAwait(false);
        // CancellationToken.None lets the last-seen time be recorded even if the client drops the
        // connection right after the upgrade.
        await agents.TouchAsync(agent.Id, time.GetUtcNow(), CancellationToken.None).ConfigureAwait(false);

        var connection = new WebSocketPrintAgentConnection(socket, agent.Id, agent.MachineName, logger);
        // Register and Unregister are paired by try/finally, so a pump that throws or returns
        // still removes the connection from the set that forwarding uses.
        connected.Register(connection);
        try
        {
            await PumpAsync(connection, connected, printJobs, clusterResults, bindings, logger, context.RequestAborted).ConfigureAwait(false);
        }
        finally
        {
            connected.Unregister(connection);
        }
    }

    /// <summary>Reads the agent's side of the conversation until it goes away.</summary>
    private static async Task PumpAsync(
        WebSocketPrintAgentConnection connection,
        ConnectedPrintAgents connected,
        PrintJobTracker printJobs,
        ClusterPrintResultQueue? clusterResults,
        PrintBindingBroker bindings,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Tracks whether hello succeeded; a repeated hello runs the version check again, and a
        // failed one ends the connection.
        var greeted = false;

        while (true)
        {
            string? text;
            try
            {
                text = await connection.ReceiveTextAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A read failure is logged as a warning so that it reaches the operator.
                logger.LogWarning(ex, "Print agent {AgentId} stopped responding.", connection.AgentId);
                return;
            }

            if (text is null)
            {
                return; // Closed cleanly – nothing was wrong.
            }

            // A JSON "null" payload deserialises without throwing and is caught by the null check
            // below.
            AgentMessage? message;
            try
            {
                message = JsonSerializer.Deserialize<AgentMessage>(text, PrintAgentProtocol.Json);
            }
            catch (JsonException ex)
            {
                logger.LogWarning(ex, "Print agent {AgentId} sent something that is not a protocol message.", connection.AgentId);
                connection.Disconnect("Malformed message.");
                return;
            }

            if (message is null)
            {
                connection.Disconnect("Empty message.");
                return;
            }

            // Any kind other than hello before greeting gets a "refused" reply and a disconnect
            // instead of being dispatched.
            if (!greeted && message.Kind != "hello")
            {
                // Nothing else is meaningful before this.
                logger.LogWarning("Print agent {AgentId} sent \"{Kind}\" before saying hello.", connection.AgentId, message.Kind);
                await connection.SendAsync(new GatewayMessage
                {
                    Kind = "refused",
                    Reason = "The first message must be \"hello\".",
                }, cancellationToken).ConfigureAwait(false);
                connection.Disconnect("Protocol order.");
                return;
            }

            switch (message.Kind)
            {
                case "hello":
                    if (!await GreetAsync(connection, message, logger, cancellationToken).ConfigureAwait(false))
                    {
                        return;
                    }
                    greeted = true;
                    break;

                case "printers":
                    PublishPrinters(connection, connected, message, logger);
                    break;

                case "job-result":
                    // The local tracker is asked first; only when it does not know the job is the
                    // cluster queue tried, and a missing queue counts the same as an unclaimed
                    // result.
                    if (!await printJobs.CompleteAsync(
                            message.JobId,
                            message.Printed ?? false,
                            message.Reason,
                            cancellationToken).ConfigureAwait(false)
                        // A job a cluster peer delegated here is waited on by the cluster
                        // result queue rather than by the local tracker.
                        && (clusterResults?.Deliver(message.JobId, message.Printed ?? false, message.Reason) != true))
                    {
                        logger.LogWarning(
                            "Print agent {AgentId} answered for job {JobId}, which nobody was waiting for.",
                            connection.AgentId,
                            message.JobId);
                    }
                    break;

                // The agent's answer to a request that its printers follow a session. An answer
                // that arrives after nobody is waiting any more is only logged.
                case "binding-decision":
                    // A missing Allowed flag is read as a refusal, so an incomplete answer never
                    // binds printers.
                    if (!bindings.Answer(message.BindingId, message.Allowed ?? false))
                    {
                        logger.LogWarning(
                            "Print agent {AgentId} answered binding {BindingId} after nobody was waiting any more. The session already opened without printers.",
                            connection.AgentId,
                            message.BindingId);
                    }
                    break;

                default:
                    logger.LogWarning("Print agent {AgentId} sent an unknown message kind \"{Kind}\".", connection.AgentId, message.Kind);
                    break;
            }
        }
    }

    /// <returns><c>false</c> when the agent is not speaking the version this gateway speaks.</returns>
    private static async Task<bool> GreetAsync(
        WebSocketPrintAgentConnection connection,
        AgentMessage hello,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Only version 1 is accepted; a hello with no version is refused as well.
        if (hello.ProtocolVersion != 1)
        {
            logger.LogWarning(
                "Print agent {AgentId} speaks protocol {Theirs}; this gateway speaks {Ours}. Refusing.",
                connection.AgentId, hello.ProtocolVersion, 1);
            await connection.SendAsync(new GatewayMessage
            {
                Kind = "refused",
                Reason = "This gateway speaks print agent protocol 1, " +
                         $"and this agent speaks {hello.ProtocolVersion}. Update the one " +
                         "that is older.",
            }, cancellationToken).ConfigureAwait(false);
            connection.Disconnect("Protocol version.");
            return false;
        }

        logger.LogInformation(
            "Print agent {AgentId} (\"{MachineName}\") said hello, version {AgentVersion}.",
            connection.AgentId, connection.MachineName, hello.AgentVersion ?? "unknown");

        await connection.SendAsync(new GatewayMessage
        {
            Kind = "welcome",
            AgentId = connection.AgentId,
        }, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Records what the agent has installed – names only, which is all forwarding needs.
    /// </summary>
    /// <remarks>
    /// Each name is checked by <see cref="PrinterNameRule"/> before it is kept. The agent names
    /// these itself, so it is the agent we are not trusting to have done that. A name that fails
    /// is dropped and logged.
    /// </remarks>
    private static void PublishPrinters(
        WebSocketPrintAgentConnection connection,
        ConnectedPrintAgents connected,
        AgentMessage message,
        ILogger logger)
    {
        var kept = new List<PublishedPrinter>();
        // A message without a printer list clears the agent's printers instead of keeping the old
        // ones.
        foreach (var printer in message.Printers ?? Array.Empty<PublishedPrinter>())
        {
            var rejection = PrinterNameRule.Evaluate(printer.Name);
            if (rejection != default)
            {
                logger.LogWarning(
                    "Print agent {AgentId} published a printer that was refused: {Rejection}.",
                    connection.AgentId, rejection);
                continue;
            }
            kept.Add(printer);
        }

        // A false result means the agent was already unregistered, which can happen when a message
        // is handled while the connection is closing.
        if (!connected.SetPrinters(connection.AgentId, kept))
        {
            logger.LogDebug("Print agent {AgentId} published printers but is no longer registered.", connection.AgentId);
            return;
        }

        logger.LogInformation(
            "Print agent {AgentId} (\"{MachineName}\") published {Count} printer(s).",
            connection.AgentId, connection.MachineName, kept.Count);
    }

    /// <summary>
    /// This is the direct peer address; behind a proxy it is the proxy's address unless forwarded
    /// headers have already been applied.
    /// </summary>
    private static string Origin(HttpContext context) =>
        context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
}
