using System.Net.Sockets;
using BelteRia.Domain.Authorization;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Resources;
using BelteRia.Domain.Sessions;
using BelteRia.Guacamole;
using BelteRia.Service.Configuration;
using BelteRia.Service.Licensing;
using BelteRia.Service.Printing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BelteRia.Service.Sessions;

/// <summary>
/// Starts a session: consumes its one-time ticket, re-proves the grant and
/// licensing at the moment of use, and opens the engine connection. Every
/// refusal is specific, logged, and happens before the engine is asked — a
/// session the host did not authorise never reaches it.
/// </summary>
public sealed class SessionFactory
{
    private readonly ISessionTicketStore tickets;
    private readonly IPublishedResourceStore resources;
    private readonly GuacdConnector connector;
    private readonly ISessionAdmission licensing;
    private readonly IOptions<BelteRiaOptions> options;
    private readonly SessionShellCoordinator? shellCoordinator;
    private readonly IShellSessionMarkerStore? markers;
    private readonly ISessionPrintBindings? printBindings;
    private readonly ILogger<SessionFactory> logger;

    public SessionFactory(
        ISessionTicketStore tickets,
        IPublishedResourceStore resources,
        GuacdConnector connector,
        ISessionAdmission licensing,
        IOptions<BelteRiaOptions> options,
        ILogger<SessionFactory> logger,
        SessionShellCoordinator? shellCoordinator = null,
        IShellSessionMarkerStore? markers = null,
        ISessionPrintBindings? printBindings = null)
    {
        this.tickets = tickets;
        this.resources = resources;
        this.connector = connector;
        this.licensing = licensing;
        this.options = options;
        this.shellCoordinator = shellCoordinator;
        this.markers = markers;
        this.printBindings = printBindings;
        this.logger = logger;
    }

    public async Task<SessionStartResult> StartAsync(
        string ticketId,
        Guid resourceId,
        ClientDisplay display,
        string clientAddress = "unknown",
        string? proposedPrintAgentId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(display);

        // The ticket is consumed before any other check, so even a refused start uses it up.
        var credential = this.tickets.Consume(ticketId);
        if (credential is null)
        {
            this.logger.LogWarning(
                "Session start refused for resource {ResourceId}: the ticket is unknown, already used, or expired.",
                resourceId);

            return SessionStartResult.Refused(SessionStartOutcome.TicketInvalid);
        }

        // The shell marker that travels with an application session. It is
        // written just before the engine is asked and removed if the session
        // never starts; if writing it fails the whole start fails, because
        // opening an application without it would land in the desktop.
        string? markerWrittenFor = null;
        // Read by the finally block to decide whether a written marker must be cleared; set only
        // after the engine accepts the connection.
        var sessionStarted = false;
        try
        {
            var account = credential.Account;

            var resource = await this.resources.FindAsync(resourceId, cancellationToken).ConfigureAwait(false);
            if (resource is null)
            {
                this.logger.LogWarning(
                    "Session start refused for {Account}: resource {ResourceId} does not exist.",
                    account.DisplayName,
                    resourceId);

                return SessionStartResult.Refused(SessionStartOutcome.ResourceUnknown);
            }

            var grants = await this.resources.GrantsOfAsync(resourceId, cancellationToken).ConfigureAwait(false);
            var decision = ResourceAuthorization.Decide(account, resource, grants);
            if (!decision.IsAllowed)
            {
                this.logger.LogWarning(
                    "Session start denied for {Account} on \"{Resource}\": {Reason}.",
                    account.DisplayName,
                    resource.Name,
                    decision.Outcome);

                // Only a disabled resource gets its own outcome; every other denial is reported as
                // NotAuthorized.
                return SessionStartResult.Refused(
                    decision.Outcome == AuthorizationOutcome.DeniedResourceDisabled
                        ? SessionStartOutcome.ResourceDisabled
                        : SessionStartOutcome.NotAuthorized);
            }

            var admission = await this.licensing.EvaluateAsync(account, cancellationToken).ConfigureAwait(false);
            if (!admission.Admitted)
            {
                this.logger.LogWarning(
                    "Session start refused for {Account} on \"{Resource}\" by licensing: {Reason}.",
                    account.DisplayName,
                    resource.Name,
                    admission.Reason);

                return SessionStartResult.Refused(SessionStartOutcome.LicenseUnavailable);
            }

            var settings = this.options.Value;

            // Only the session-agent path ever touches the account's logon
            // shell: it is set here and reversed when the last application
            // grant for the account goes away.
            if (settings.SessionAgent.Enabled && this.shellCoordinator is not null && this.markers is not null)
            {
                if (resource.Kind == ResourceKind.Application)
                {
                    var ready = await this.shellCoordinator
                        .EnsureAsync(account.Sid, account.DisplayName, cancellationToken)
                        .ConfigureAwait(false);

                    // Refusing here happens before any marker is written, so there is nothing for
                    // the finally block to clear.
                    if (!ready)
                    {
                        this.logger.LogWarning(
                            "Session start refused for {Account} on \"{Resource}\": the session-agent shell could not be guaranteed, and a published application must not fall back to the desktop.",
                            account.DisplayName,
                            resource.Name);

                        return SessionStartResult.Refused(SessionStartOutcome.NotAuthorized);
                    }

                    await this.markers.WriteAsync(
                            new ShellSessionMarker
                            {
                                PrincipalSid = account.Sid,
                                ProgramPath = resource.InitialProgram,
                                StartMaximized = resource.StartMaximized,
                                IssuedAtUtc = DateTimeOffset.UtcNow,
                            },
                            cancellationToken)
                        .ConfigureAwait(false);

                    // Recorded only after the write succeeds; a throwing write leaves nothing to
                    // clear and propagates out of StartAsync.
                    markerWrittenFor = account.Sid;
                }
                else if (await this.shellCoordinator.HasAgentShellAsync(account.Sid, cancellationToken).ConfigureAwait(false))
                {
                    // An account already running under the agent shell carries
                    // its marker on every session, not only on application ones.
                    await this.markers.WriteAsync(
                            new ShellSessionMarker
                            {
                                PrincipalSid = account.Sid,
                                ProgramPath = null,
                                IssuedAtUtc = DateTimeOffset.UtcNow,
                            },
                            cancellationToken)
                        .ConfigureAwait(false);

                    markerWrittenFor = account.Sid;
                }
            }

            // Binding the session before the engine connects lets this very
            // session print through its own proxied printer.
            var printBinding = this.printBindings is null
                ? null
                : await this.printBindings
                    .ResolveAsync(proposedPrintAgentId, account.Sid, account.DisplayName, cancellationToken)
                    .ConfigureAwait(false);

            // The interactive-session tag rides on the wire as the engine's
            // client-name and correlates the engine connection with the
            // Windows session it produces.
            var interactiveSessionTag = InteractiveSessionTag.New();
            // The credential itself is not in these parameters; it goes to the connector
            // separately.
            var parameters = BuildParameters(
                settings.Rdp,
                resource,
                account,
                printBinding?.PrintersByDevice,
                interactiveSessionTag);

            if (this.logger.IsEnabled(LogLevel.Debug))
            {
                // The engine parameters show what the user actually asked for
                // (a published application's program) and which printer the
                // host selected — kept at Debug: they are not credentials, but
                // they are no one's business at the default log level either.
                this.logger.LogDebug(
                    "Engine parameters for {Account} on \"{Resource}\": {Parameters}.",
                    account.DisplayName,
                    resource.Name,
                    Describe(parameters));
            }

            try
            {
                var session = await this.connector.ConnectAsync(
                        new GuacdEndpoint { Host = settings.Guacd.Host, Port = settings.Guacd.Port },
                        RdpProtocol,
                        parameters,
                        credential,
                        display,
                        cancellationToken)
                    .ConfigureAwait(false);

                // Set before logging and building the result, so nothing after a successful
                // connect causes the marker to be cleared.
                sessionStarted = true;

                this.logger.LogInformation(
                    "Session {ConnectionId} started for {Account} on \"{Resource}\", granted by {GrantedBySid}.",
                    session.ConnectionId,
                    account.DisplayName,
                    resource.Name,
                    decision.GrantedBySid);

                return new SessionStartResult
                {
                    Outcome = SessionStartOutcome.Started,
                    Session = session,
                    GrantedBySid = decision.GrantedBySid,
                    PrintBinding = printBinding,
                    InteractiveSessionTag = interactiveSessionTag,
                    Descriptor = new ActiveSession
                    {
                        ConnectionId = session.ConnectionId,
                        AccountSid = account.Sid,
                        AccountDisplayName = account.DisplayName,
                        ResourceId = resource.Id,
                        ResourceName = resource.Name,
                        GrantedBySid = decision.GrantedBySid,
                        ClientAddress = clientAddress,
                        StartedAtUtc = DateTimeOffset.UtcNow,
                        InteractiveSessionTag = interactiveSessionTag,
                    },
                };
            }
            catch (GuacamoleProtocolException ex)
            {
                this.logger.LogError(
                    ex,
                    "Session start failed for {Account} on \"{Resource}\": the engine refused or did not answer.",
                    account.DisplayName,
                    resource.Name);

                return SessionStartResult.Refused(SessionStartOutcome.EngineUnavailable, ex.Message);
            }
            catch (IOException ex)
            {
                this.logger.LogError(
                    ex,
                    "Session start failed for {Account} on \"{Resource}\": the engine channel broke.",
                    account.DisplayName,
                    resource.Name);

                return SessionStartResult.Refused(SessionStartOutcome.EngineUnavailable, ex.Message);
            }
            catch (SocketException ex)
            {
                this.logger.LogError(
                    ex,
                    "Session start failed for {Account} on \"{Resource}\": the engine is unreachable at {GuacdHost}:{GuacdPort}.",
                    account.DisplayName,
                    resource.Name,
                    settings.Guacd.Host,
                    settings.Guacd.Port);

                return SessionStartResult.Refused(SessionStartOutcome.EngineUnavailable, ex.Message);
            }
        }
        finally
        {
            // A start that wrote the marker but never reached the engine must
            // not leave one behind: a later, independent logon by the account
            // would otherwise open the application within the freshness window.
            if (markerWrittenFor is not null && !sessionStarted && this.markers is not null)
            {
                try
                {
                    // CancellationToken.None so that a start cancelled by the caller still clears
                    // its marker.
                    await this.markers.ClearAsync(markerWrittenFor, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    this.logger.LogError(
                        ex,
                        "Could not clear the shell session marker of {Sid} after a failed session start. A logon by another path within the freshness window may open the application instead of the desktop.",
                        markerWrittenFor);
                }
            }

            // Runs on every path after a ticket was consumed, including refusals and exceptions.
            credential.Dispose();
        }
    }

    /// <summary>Describes the engine parameters for the log, with credential-bearing keys redacted.</summary>
    internal static string Describe(IReadOnlyDictionary<string, string> parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        return string.Join(
            ", ",
            parameters.Select(entry =>
            {
                // Matched by key substring, case-insensitively, so any password- or secret-named
                // key is masked whatever its exact name.
                if (entry.Key.Contains("password", StringComparison.OrdinalIgnoreCase)
                    || entry.Key.Contains("secret", StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Key + "=***";
                }

                return string.IsNullOrEmpty(entry.Value)
                    ? entry.Key + "=<vazio>"
                    : entry.Key + "=" + entry.Value;
            }));
    }

    private const string RdpProtocol = "rdp";

    internal static Dictionary<string, string> BuildParameters(
        RdpOptions rdp,
        PublishedResource resource,
        WindowsAccount account,
        IReadOnlyList<string>? printerNames = null,
        string? interactiveSessionTag = null)
    {
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["hostname"] = rdp.Host,
            ["port"] = rdp.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["username"] = account.SamAccountName,
            ["domain"] = account.DomainName,
            ["security"] = rdp.Security,
            ["ignore-cert"] = rdp.IgnoreCertificate ? "true" : "false",
            ["resize-method"] = "display-update",
            ["enable-printing"] = rdp.EnablePrinting ? "true" : "false",
            ["printer-name"] = rdp.PrinterName,
            // The session's own printers when it has a binding, otherwise the
            // configured list.
            ["printer-names"] = string.Join('\n', printerNames ?? rdp.PrinterNames),
            // Clipboard transfer in both directions follows the host setting.
            ["disable-copy"] = rdp.EnableClipboard ? "false" : "true",
            ["disable-paste"] = rdp.EnableClipboard ? "false" : "true",
        };

        // Without a tag the client-name key is left out entirely, never sent empty.
        if (!string.IsNullOrWhiteSpace(interactiveSessionTag))
        {
            // The engine sends client-name as the RDP CS_CLIENT_DATA
            // clientName the target Windows session reports.
            parameters["client-name"] = interactiveSessionTag;
        }

        if (resource.Kind == ResourceKind.Application)
        {
            // A published application starts its own program instead of the
            // desktop; the path comes from the administrator's configuration
            // of the resource.
            parameters["initial-program"] = resource.InitialProgram ?? string.Empty;
        }

        return parameters;
    }
}
