using BelteRia.Application.Security;
using BelteRia.Application.Sessions;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Resources;
using BelteRia.Domain.Sessions;
using BelteRia.Domain.Transfers;
using BelteRia.Service.Authentication;
using BelteRia.Service.Sessions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using System.Security.Principal;

namespace BelteRia.Service.Api;

/// <summary>
/// The endpoints serving the browser portal: the sign-in boundary, and the handful of
/// calls that drive a portal session once the person is inside it.
/// </summary>
/// <remarks>
/// The portal authenticates with its own <c>Authorization: Qualavo</c> token, never a cookie.
/// Every route is behind a rate limit.
/// </remarks>
public static class PortalEndpoints
{
    /// <summary>The rate-limit bucket that sits in front of the sign-in boundary.</summary>
    public const string LoginRateLimitPolicy = "login";

    /// <summary>The one place that registers the portal's API routes on an app.</summary>
    public static void MapPortalApi(this IEndpointRouteBuilder endpoints)
    {
        // Registration fails at startup on a null builder rather than later at first request.
        ArgumentNullException.ThrowIfNull(endpoints);

        // Sign-in has its own bucket, separate from the session calls below, so heavy use of the
        // portal does not eat into the login allowance, or the other way round.
        endpoints.MapPost("/api/auth/login", LoginAsync)
            .RequireRateLimiting(LoginRateLimitPolicy);
        endpoints.MapPost("/api/auth/ticket", NewTicketAsync)
            .RequireRateLimiting(SessionRateLimitPolicy);
        endpoints.MapPost("/api/auth/logout", Logout)
            .RequireRateLimiting(SessionRateLimitPolicy);
        endpoints.MapPost("/api/session/logoff", LogOffInteractive)
            .RequireRateLimiting(SessionRateLimitPolicy);
    }

    /// <summary>The rate-limit bucket for the session endpoints themselves.</summary>
    public const string SessionRateLimitPolicy = "portal-session";

    /// <summary>
    /// Signs a username and password in to the Windows logon the portal fronts.
    /// </summary>
    /// <remarks>
    /// The answer is the same whether the name is unusable or the credentials are refused:
    /// both are 401, and the reason is logged rather than returned.
    /// </remarks>
    private static async Task<IResult> LoginAsync(
        HttpContext context,
        [FromServices] IWindowsCredentialValidator validator,
        [FromServices] IDefaultLogonAuthority authority,
        [FromServices] ISessionTicketStore tickets,
        [FromServices] PortalSessionStore portalSessions,
        [FromServices] IPublishedResourceStore resources,
        [FromServices] SessionTransferTokenStore transferTokens,
        [FromServices] ITransferSettingsStore transferStore,
        [FromServices] ISecondFactorGate secondFactor,
        [FromServices] ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var log = loggerFactory.CreateLogger("BelteRia.Portal.Login");
        using LoginPayload? payload = await LoginPayload.ReadAsync(
                context.Request.Body, cancellationToken)
            .ConfigureAwait(false);
        // A body that cannot be read as a login payload is answered 400 before any lookup or
        // logging happens.
        if (payload is null)
        {
            return Results.BadRequest(ProblemResponse.MalformedRequest);
        }

        // The origin is used only in log messages; a connection without a remote address is logged
        // as "unknown".
        string origin = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";

        // An unusable name gets the same 401 body as refused credentials, so a caller cannot tell
        // a malformed name from a wrong password; only the log records which it was.
        if (LogonIdentity.From(payload.UserName, payload.Domain, authority.Authority) is not { } logon)
        {
            log.LogWarning(
                "Login refused from {Origin}: \"{UserName}\" is not a usable logon name.",
                origin, payload.UserName);
            return Results.Json(ProblemResponse.InvalidCredentials, statusCode: StatusCodes.Status401Unauthorized);
        }

        CredentialValidationResult verdict = validator.Validate(logon, payload.Password);
        // A result that claims to be valid but carries no account is refused as well, so
        // everything below may rely on a non-null account.
        if (!verdict.IsValid || verdict.Account is null)
        {
            log.LogWarning(
                "Login refused for \"{UserName}\" from {Origin}: {Outcome}. {Detail}",
                logon.Display, origin, verdict.Outcome, verdict.Detail);
            return Results.Json(ProblemResponse.InvalidCredentials, statusCode: StatusCodes.Status401Unauthorized);
        }

        WindowsAccount account = verdict.Account;

        // The second factor is inspected once the password has been accepted.
        SecondFactorVerdict factor = await secondFactor
            .InspectAsync(account, payload.Code, cancellationToken)
            .ConfigureAwait(false);

        // Only these four verdicts stop the sign-in. Allowed and MustEnrol fall through and get a
        // portal session.
        if (factor is SecondFactorVerdict.Missing or SecondFactorVerdict.Incorrect or
            SecondFactorVerdict.LockedOut or SecondFactorVerdict.CouldNotVerify)
        {
            log.LogWarning(
                "Second factor {Verdict} for {Account} ({Sid}) from {Origin}.",
                factor, account.DisplayName, account.Sid, origin);

            // Incorrect and CouldNotVerify have no arm of their own and land on the default, SecondFactorInvalid.
            ProblemResponse problem = factor switch
            {
                SecondFactorVerdict.Missing => ProblemResponse.SecondFactorRequired,
                SecondFactorVerdict.LockedOut => ProblemResponse.TooManyAttempts,
                _ => ProblemResponse.SecondFactorInvalid
            };
            // 429, not 401, when too many attempts have been made.
            return Results.Json(
                problem,
                statusCode: factor == SecondFactorVerdict.LockedOut
                    ? StatusCodes.Status429TooManyRequests
                    : StatusCodes.Status401Unauthorized);
        }

        // The account has no factor yet: sign them in, but open nothing for them until
        // they have enrolled one. No catalogue, ticket or transfer token is issued then.
        bool enrolmentPending = factor == SecondFactorVerdict.MustEnrol;

        // The password rides with the account into the portal session.
        var portalToken = portalSessions.Issue(account, payload.Password, enrolmentPending);

        // This return comes before any ticket, catalogue or transfer token is made, so a person
        // still enrolling leaves with a portal token and nothing else.
        if (enrolmentPending)
        {
            log.LogInformation(
                "{Account} ({Sid}) signed in from {Origin} and must enrol in the second factor before opening anything.",
                account.DisplayName, account.Sid, origin);

            return Results.Ok(new EnrolmentRequiredResponse
            {
                PortalToken = portalToken,
                DisplayName = account.DisplayName
            });
        }

        // The ticket that opens a session, and the catalogue of resources this person
        // is authorized to open.
        var ticket = portalSessions.IssueTicket(portalToken, tickets)
            ?? throw new InvalidOperationException(
                "The portal session was created and could not immediately issue a ticket.");

        // The catalogue is built after the ticket, so a failure here leaves an issued ticket
        // unused.
        IReadOnlyList<CatalogueEntry> catalogue = await CatalogueOfAsync(
            account, resources, cancellationToken).ConfigureAwait(false);

        log.LogInformation(
            "Login accepted for {Account} ({Sid}) from {Origin}. {Authorized} resource(s) authorized.",
            account.DisplayName, account.Sid, origin, catalogue.Count);

        return Results.Ok(new LoginResponse
        {
            Ticket = ticket.Id,
            ExpiresAtUtc = ticket.ExpiresAtUtc,
            DisplayName = account.DisplayName,
            Resources = catalogue,
            PortalToken = portalToken,
            TransferToken = await TransferTokenAsync(account, ticket, transferTokens,
                transferStore, cancellationToken).ConfigureAwait(false)
        });
    }

    /// <summary>
    /// Mints a ticket for the portal's already-signed-in person: every launch thereafter.
    /// </summary>
    private static async Task<IResult> NewTicketAsync(
        HttpContext context,
        [FromServices] PortalSessionStore portalSessions,
        [FromServices] ISessionTicketStore tickets,
        [FromServices] IPublishedResourceStore resources,
        [FromServices] SessionTransferTokenStore transferTokens,
        [FromServices] ITransferSettingsStore transferStore,
        CancellationToken cancellationToken)
    {
        string? portalToken = PortalToken(context);
        // The store is queried only when the header carried a token; both a missing token and an
        // unknown one end in the same 401.
        WindowsAccount? account = portalToken is null ? null : portalSessions.Account(portalToken);
        if (portalToken is null || account is null)
        {
            return Results.Json(ProblemResponse.SessionExpired, statusCode: StatusCodes.Status401Unauthorized);
        }

        // A person who still has to enrol in the second factor gets no ticket.
        if (portalSessions.IsPendingSecondFactorEnrolment(portalToken))
        {
            return Results.Json(
                ProblemResponse.SecondFactorEnrolmentPending,
                statusCode: StatusCodes.Status403Forbidden);
        }

        // The session can end between the checks above and this call; a null ticket is then
        // answered as an expired session, not an error.
        var ticket = portalSessions.IssueTicket(portalToken, tickets);
        if (ticket is null)
        {
            return Results.Json(ProblemResponse.SessionExpired, statusCode: StatusCodes.Status401Unauthorized);
        }

        IReadOnlyList<CatalogueEntry> catalogue = await CatalogueOfAsync(
            account, resources, cancellationToken).ConfigureAwait(false);

        return Results.Ok(new TicketResponse
        {
            Ticket = ticket.Id,
            ExpiresAtUtc = ticket.ExpiresAtUtc,
            Resources = catalogue,
            TransferToken = await TransferTokenAsync(account, ticket, transferTokens,
                transferStore, cancellationToken).ConfigureAwait(false)
        });
    }

    /// <summary>Ends the signed-in person's interactive Windows sessions.</summary>
    /// <remarks>
    /// The portal session itself stays signed in.
    /// </remarks>
    private static IResult LogOffInteractive(
        HttpContext context,
        [FromServices] PortalSessionStore portalSessions,
        [FromServices] InteractiveSessionCloser closer)
    {
        string? portalToken = PortalToken(context);
        // As with tickets, a missing token and an unknown one give the same 401.
        PortalSessionView? session = portalToken is null ? null : portalSessions.Describe(portalToken);
        if (portalToken is null || session is null)
        {
            return Results.Json(ProblemResponse.SessionExpired, statusCode: StatusCodes.Status401Unauthorized);
        }

        // Closing comes before forgetting, so the recorded session list is still available to the
        // closer when it runs.
        closer.Close(session.Account.Sid, session.InteractiveSessions);

        // The portal session survives, but no longer remembers the closed interactive sessions.
        portalSessions.ForgetInteractiveSessions(portalToken);
        return Results.NoContent();
    }

    /// <summary>
    /// Ends the portal session and tears its Windows session down.
    /// </summary>
    /// <remarks>
    /// Ending the portal session invalidates the token a live launch was signing with.
    /// </remarks>
    private static IResult Logout(
        HttpContext context,
        [FromServices] PortalSessionStore portalSessions,
        [FromServices] PendingEnrolmentStore pendingEnrolments,
        [FromServices] InteractiveSessionCloser closer,
        [FromQuery] bool keepWindowsSession = false)
    {
        string? portalToken = PortalToken(context);
        // End yields null for an unknown or already-ended token; the call still answers 204, so
        // repeating a logout is harmless.
        PortalSessionView? ended = portalToken is null ? null : portalSessions.End(portalToken);

        // Unless the caller asks to keep it, the account's interactive session is closed too.
        if (ended is not null && !keepWindowsSession)
        {
            // Windows sessions are closed by default; a caller has to pass keepWindowsSession=true
            // to leave them running.
            closer.Close(ended.Account.Sid, ended.InteractiveSessions);
        }

        // Any pending second-factor enrolment held under this token is dropped as well.
        if (portalToken is not null)
        {
            // This runs whenever a token was sent, even if the portal session was already gone, so
            // a stale enrolment is still dropped.
            pendingEnrolments.Forget(portalToken);
        }

        return Results.NoContent();
    }

    /// <summary>
    /// The portal's own session token from the request, if it carries one.
    /// </summary>
    /// <remarks>
    /// Its own scheme rather than <c>Bearer</c>, so no other kind of token is ever read
    /// as an interactive person's identity.
    /// </remarks>
    private static string? PortalToken(HttpContext context)
    {
        string header = context.Request.Headers.Authorization.ToString();
        const string Prefix = "Qualavo ";
        if (string.IsNullOrEmpty(header) ||
            !header.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }

        // The scheme match is ordinal and case-sensitive, so "qualavo abc" is ignored. A header of
        // only "Qualavo " plus spaces trims to empty and counts as no token.
        string token = header[Prefix.Length..].Trim();
        return token.Length == 0 ? null : token;
    }

    /// <summary>
    /// The resources this person is authorized to open.
    /// </summary>
    /// <remarks>
    /// Shared between sign-in and refresh so the portal is served the same catalogue
    /// whichever of them it lands on.
    /// </remarks>
    private static async Task<IReadOnlyList<CatalogueEntry>> CatalogueOfAsync(
        WindowsAccount account, IPublishedResourceStore resources, CancellationToken cancellationToken)
    {
        IReadOnlyList<PublishedResource> published = await resources.ListAsync(cancellationToken)
            .ConfigureAwait(false);
        IReadOnlyList<Domain.Authorization.ResourceGrant> grants = await resources.AllGrantsAsync(cancellationToken)
            .ConfigureAwait(false);

        var entries = new List<CatalogueEntry>();
        entries.AddRange(
            Domain.Authorization.ResourceAuthorization.Catalogue(account, published, grants)
                .Select(CatalogueEntry.Of));
        // A read-only wrapper is returned, so the list cannot be changed through this reference
        // once it has been handed out.
        return entries.AsReadOnly();
    }

    /// <summary>
    /// The token a transfer program redeems the ticket with, or nothing when nothing
    /// transfers.
    /// </summary>
    /// <remarks>
    /// Returned only once transfers are switched on.
    /// </remarks>
    private static async Task<string?> TransferTokenAsync(
        WindowsAccount account,
        SessionTicket ticket,
        SessionTransferTokenStore transferTokens,
        ITransferSettingsStore transferStore,
        CancellationToken cancellationToken)
    {
        TransferSettings settings = await transferStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // The transfer token shares the ticket's id and expiry, so it can never outlive the ticket
        // it redeems. The settings are read on every call, so switching transfers off takes effect
        // at the next sign-in or refresh.
        return settings.Enabled
            ? transferTokens.Issue(account.Sid, ticket.Id, ticket.ExpiresAtUtc)
            : null;
    }
}
