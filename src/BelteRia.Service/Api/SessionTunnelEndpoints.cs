using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using BelteRia.Application.Sessions;
using BelteRia.Domain.Transfers;
using BelteRia.Guacamole;
using BelteRia.Service.Configuration;
using BelteRia.Service.Sessions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace BelteRia.Service.Api;

/// <summary>
/// The session launch: a WebSocket on <c>/ws/session</c>, subprotocol <c>guacamole</c>, that
/// starts the session a ticket allows and relays it between the browser and the engine.
/// </summary>
/// <remarks>
/// <para>Query keys:</para>
/// <list type="bullet">
/// <item><c>ticket</c>: the one-time ticket from <c>/api/auth/login</c> or <c>/api/auth/ticket</c>; used up by the attempt.</item>
/// <item><c>resource</c>: the id (GUID) of the published resource.</item>
/// <item><c>width</c>, <c>height</c>: the browser's display in pixels; <c>dpi</c> (default 96). Clamped to what the engine accepts.</item>
/// <item><c>timezone</c>: optional, e.g. <c>Europe/Lisbon</c>.</item>
/// <item><c>audio</c>, <c>video</c>, <c>image</c>: the mimetypes the browser plays, the key repeated for each;
/// without <c>image</c>, PNG and JPEG.</item>
/// <item><c>printAgent</c>: optional, the print agent the browser proposes for the session's printing.</item>
/// </list>
/// <para>
/// The socket is accepted in every case, and a refused launch is closed with a Guacamole status
/// as the close reason: 768 (0x300) for a malformed query or an unknown resource, 769 (0x301)
/// for an unusable ticket, 771 (0x303) for a resource not granted or disabled, 797 (0x31D) when
/// the licence admits no further user, 520 (0x208) when the engine is unavailable. A started
/// session first receives the connection id (<c>0.,N.id;</c>), then the engine's instructions;
/// an administrator ending it closes it with 523 (0x20B).
/// </para>
/// </remarks>
public static class SessionTunnelEndpoints
{
    public const string SubProtocol = "guacamole";

    public static void MapSessionTunnel(this IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        // As for /ws/print-agents: GET upgrades over HTTP/1.1, CONNECT over HTTP/2.
        endpoints.MapMethods("/ws/session", new[] { "GET", "CONNECT" }, ConnectAsync);
    }

    private static async Task ConnectAsync(
        HttpContext context,
        [FromServices] SessionFactory sessions,
        [FromServices] GuacamoleTunnel tunnel,
        [FromServices] ActiveSessionRegistry registry,
        [FromServices] SessionTransferTokenStore transferTokens,
        [FromServices] ITransferSettingsStore transferSettings,
        [FromServices] PortalSessionStore portalSessions,
        [FromServices] InteractiveSessionCloser interactiveSessions,
        [FromServices] IOptions<BelteRiaOptions> options,
        [FromServices] IHostApplicationLifetime lifetime,
        [FromServices] ILoggerFactory loggerFactory)
    {
        var logger = loggerFactory.CreateLogger("BelteRia.Portal.Session");
        var origin = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";

        if (!context.WebSockets.IsWebSocketRequest
            || !context.WebSockets.WebSocketRequestedProtocols.Contains(SubProtocol, StringComparer.Ordinal))
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync(SubProtocol).ConfigureAwait(false);

        var query = context.Request.Query;
        var ticket = query["ticket"].ToString();
        var display = Display(query);
        if (string.IsNullOrWhiteSpace(ticket) || !Guid.TryParse(query["resource"], out var resourceId) || display is null)
        {
            logger.LogWarning("Session launch from {Origin} refused: the query lacks a ticket, a resource id or a usable display size.", origin);
            await tunnel.CloseAsync(socket, GuacamoleStatus.ClientBadRequest, "(malformed launch)").ConfigureAwait(false);
            return;
        }

        try
        {
            var printAgent = query["printAgent"].ToString();
            await using var started = await sessions
                .StartAsync(ticket, resourceId, display.Clamped(), origin, printAgent.Length > 0 ? printAgent : null, context.RequestAborted)
                .ConfigureAwait(false);
            if (!started.IsStarted)
            {
                await tunnel.CloseAsync(socket, StatusOf(started.Outcome), $"({started.Outcome})").ConfigureAwait(false);
                return;
            }

            var session = started.Session!;
            var descriptor = started.Descriptor!;
            var connectionId = session.ConnectionId;

            // Cancelled by an administrator's Terminate, by the service stopping, or by the
            // browser going away.
            using var relay = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, lifetime.ApplicationStopping);
            registry.Register(descriptor, relay);
            SessionTransferArea? area = null;
            IDisposable? revocation = null;
            try
            {
                var transfer = await transferSettings.LoadAsync(relay.Token).ConfigureAwait(false);
                if (transfer.Enabled)
                {
                    area = OpenArea(connectionId, descriptor.AccountSid, transfer, options.Value, logger);
                    revocation = area is null ? null : transferTokens.Activate(ticket, area);
                }

                if (started.InteractiveSessionTag is { } tag)
                {
                    portalSessions.RecordInteractiveSession(ticket, tag);
                    _ = TrackAsync(interactiveSessions, tag, descriptor.AccountSid, id =>
                    {
                        registry.RecordWindowsSession(connectionId, id);
                        portalSessions.RecordWindowsSession(tag, id);
                    }, logger, lifetime.ApplicationStopping);
                }

                // guacamole-common-js expects the tunnel's id before any instruction.
                await socket.SendAsync(
                        Encoding.UTF8.GetBytes(GuacamoleInstruction.EncodeInternalData(connectionId)),
                        WebSocketMessageType.Text,
                        endOfMessage: true,
                        relay.Token)
                    .ConfigureAwait(false);

                var outcome = await tunnel
                    .RelayAsync(socket, session.Stream, connectionId, GuacamoleStatus.SessionClosed, started.PrintBinding, relay.Token)
                    .ConfigureAwait(false);
                logger.LogInformation("Session {ConnectionId} of {Account} ended: {Outcome}.", connectionId, descriptor.AccountDisplayName, outcome);
            }
            finally
            {
                registry.Unregister(connectionId);
                revocation?.Dispose();
                Discard(area, logger);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
        {
            // The browser left, or the session was ended, before the relay took over.
            logger.LogInformation("Session launch from {Origin} ended before its relay began: {Reason}.", origin, exception.Message);
        }
    }

    /// <summary>The display the query describes; null without a usable width and height.</summary>
    private static ClientDisplay? Display(IQueryCollection query)
    {
        if (!TryParse(query["width"], out var width) || !TryParse(query["height"], out var height))
        {
            return null;
        }

        var display = new ClientDisplay
        {
            Width = width,
            Height = height,
            Dpi = TryParse(query["dpi"], out var dpi) ? dpi : 96,
            Timezone = query["timezone"].ToString() is { Length: > 0 } timezone ? timezone : null,
            AudioMimetypes = Mimetypes(query["audio"]),
            VideoMimetypes = Mimetypes(query["video"]),
        };
        return query["image"].Count > 0 ? display with { ImageMimetypes = Mimetypes(query["image"]) } : display;
    }

    private static bool TryParse(StringValues value, out int number) =>
        int.TryParse(value.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out number);

    private static string[] Mimetypes(StringValues values) => [.. values.OfType<string>().Where(static value => value.Length > 0)];

    /// <summary>The Guacamole status a refusal closes with.</summary>
    private static int StatusOf(SessionStartOutcome outcome) => outcome switch
    {
        SessionStartOutcome.TicketInvalid => GuacamoleStatus.ClientUnauthorized,
        SessionStartOutcome.ResourceUnknown => GuacamoleStatus.ClientBadRequest,
        SessionStartOutcome.NotAuthorized or SessionStartOutcome.ResourceDisabled => GuacamoleStatus.ClientForbidden,
        SessionStartOutcome.LicenseUnavailable => GuacamoleStatus.ClientTooMany,
        SessionStartOutcome.EngineUnavailable => GuacamoleStatus.UpstreamUnavailable,
        _ => GuacamoleStatus.ServerError,
    };

    private static SessionTransferArea? OpenArea(
        string connectionId, string accountSid, TransferSettings transfer, BelteRiaOptions settings, ILogger logger)
    {
        try
        {
            return new SessionTransferArea(connectionId, accountSid, transfer, settings.Transfer, settings.Data.Directory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "Session {ConnectionId}: no file transfer, the transfer folder could not be prepared.", connectionId);
            return null;
        }
    }

    private static void Discard(SessionTransferArea? area, ILogger logger)
    {
        try
        {
            area?.Discard();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "Session {ConnectionId}: the transfer folder {Path} could not be deleted.", area!.ConnectionId, area.Path);
        }
    }

    /// <summary>Finds the Windows session the launch produced; runs on its own, so its failure is only logged.</summary>
    private static async Task TrackAsync(
        InteractiveSessionCloser interactiveSessions, string tag, string accountSid, Action<int> onFound, ILogger logger, CancellationToken cancellationToken)
    {
        try
        {
            await interactiveSessions.TrackAsync(tag, accountSid, onFound, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Could not track the Windows session tagged \"{Tag}\" of {Sid}.", tag, accountSid);
        }
    }
}
