using BelteRia.Application.Security;
using BelteRia.Application.Sessions;
using BelteRia.Domain.Branding;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Security;
using Microsoft.AspNetCore.Mvc;
using System.Security.Cryptography;

namespace BelteRia.Service.Api;

/// <summary>
/// The signed-in user's own account inside the portal. Nothing here reads or changes any other account.
/// </summary>
/// <remarks>
/// <para>
/// The account is the one on the portal token, and it can act on nothing else.
/// </para>
/// <para>
/// Enrolment of the second factor is begun and completed with the portal session rather than with a Windows
/// credential. The secret is held in a pending store and written only once a valid code comes back.
/// </para>
/// </remarks>
public static class AccountEndpoints
{
    /// <summary>The largest body an account request may carry.</summary>
    public const int MaxBodyBytes = 4 * 1024;

    /// <summary>
    /// Maps the account API under <c>/api/account</c>.
    /// </summary>
    /// <remarks>
    /// No closure captures a request service: every dependency is injected into its handler.
    /// </remarks>
    public static void MapAccountApi(this IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        var account = endpoints
            .MapGroup("/api/account")
            .RequireRateLimiting(PortalEndpoints.SessionRateLimitPolicy);

        account.MapGet("/", DescribeAsync);

        account.MapPost("/second-factor/begin", BeginEnrolmentAsync);

        account.MapPost("/second-factor/confirm", ConfirmEnrolmentAsync);

        account.MapPost("/password", ChangePasswordAsync);
    }

    private static async Task<IResult> DescribeAsync(
        HttpContext context,
        [FromServices] PortalSessionStore portalSessions,
        [FromServices] ISecondFactorGate secondFactor,
        CancellationToken cancellationToken)
    {
        var token = PortalToken(context);
        // The portal token is the only source of the account; nothing in the request body can name
        // a different one.
        var account = token is null ? null : portalSessions.Account(token);

        if (token is null || account is null)
        {
            return Results.Json(ProblemResponse.SessionExpired, statusCode: StatusCodes.Status401Unauthorized);
        }

        var mode = await secondFactor.ModeAsync(cancellationToken).ConfigureAwait(false);
        var enrolled = await secondFactor.IsEnrolledAsync(account.Sid, cancellationToken).ConfigureAwait(false);

        return Results.Ok(new AccountResponse
        {
            DisplayName = account.DisplayName,
            SecondFactorMode = mode.ToString(),
            SecondFactorEnrolled = enrolled,
            SecondFactorEnrolmentRequired = portalSessions.IsPendingSecondFactorEnrolment(token),
        });
    }

    private static async Task<IResult> BeginEnrolmentAsync(
        HttpContext context,
        [FromServices] PortalSessionStore portalSessions,
        [FromServices] PendingEnrolmentStore pending,
        [FromServices] ISecondFactorGate secondFactor,
        [FromServices] IPortalBrandingStore branding,
        CancellationToken cancellationToken)
    {
        var token = PortalToken(context);
        var account = token is null ? null : portalSessions.Account(token);

        if (token is null || account is null)
        {
            return Results.Json(ProblemResponse.SessionExpired, statusCode: StatusCodes.Status401Unauthorized);
        }

        // There is no factor to enrol a first code against while the switch is off, and minting one here
        // would leave an enrolment that no later step completes.
        var mode = await secondFactor.ModeAsync(cancellationToken).ConfigureAwait(false);

        // Checking the mode before Offer means that no pending secret is created while the second
        // factor is switched off.
        if (mode == SecondFactorMode.Disabled)
        {
            return Results.Json(ProblemResponse.SecondFactorUnavailable, statusCode: StatusCodes.Status409Conflict);
        }

        // Offer is keyed by the session token, so each session has its own pending secret, which
        // Confirm later takes.
        var secret = pending.Offer(token);

        try
        {
            var issuer = await IssuerAsync(branding, cancellationToken).ConfigureAwait(false);
            var uri = OtpAuthUri.For(issuer, account.DisplayName, secret);
            var symbol = QrCode.Encode(uri);

            // The browser draws the symbol from its rows.
            return Results.Ok(new SecondFactorEnrolmentResponse
            {
                Secret = Base32.Encode(secret),
                Uri = uri,
                QrSize = symbol.Size,
                QrRows = Rows(symbol),
            });
        }
        finally
        {
            // Only this local copy of the secret is zeroed; the pending store's copy is what
            // Confirm receives. The Base32 text and the URI in the response are strings and cannot
            // be cleared.
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    private static async Task<IResult> ConfirmEnrolmentAsync(
        HttpContext context,
        [FromServices] PortalSessionStore portalSessions,
        [FromServices] ISecondFactorGate secondFactor,
        [FromServices] PendingEnrolmentStore pending,
        [FromServices] TimeProvider time,
        [FromServices] ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var logger = loggerFactory.CreateLogger("BelteRia.Portal.SecondFactor");

        var token = PortalToken(context);
        var account = token is null ? null : portalSessions.Account(token);

        if (token is null || account is null)
        {
            return Results.Json(ProblemResponse.SessionExpired, statusCode: StatusCodes.Status401Unauthorized);
        }

        using var request = await AccountPayload.ReadAsync(context.Request.Body, cancellationToken).ConfigureAwait(false);

        if (request is null)
        {
            return Results.BadRequest(ProblemResponse.MalformedRequest);
        }

        // The offered secret is taken from the pending store here, whatever the outcome below.
        var secret = pending.Take(token);

        if (secret is null)
        {
            return Results.Json(ProblemResponse.SecondFactorEnrolmentExpired, statusCode: StatusCodes.Status409Conflict);
        }

        try
        {
            var now = time.GetUtcNow();
            var step = TimeBasedOneTimePassword.StepAt(now);

            // A null or missing code goes to TryVerify after the Trim. The final argument is
            // the step window passed to it, and acceptedStep is the step that actually matched.
            if (!TimeBasedOneTimePassword.TryVerify(secret, request.Code?.Trim(), step, out var acceptedStep, TimeBasedOneTimePassword.DefaultTolerance))
            {
                logger.LogWarning(
                    "The enrolment code presented by {Account} ({Sid}) does not match the secret that was offered. The enrolment was not recorded.",
                    account.DisplayName,
                    account.Sid);

                return Results.Json(ProblemResponse.SecondFactorInvalid, statusCode: StatusCodes.Status400BadRequest);
            }

            // The step just proven is spent from the start, so this same code cannot be replayed to satisfy
            // a later challenge inside its window.
            await secondFactor.EnrolAsync(new SecondFactorRegistration
            {
                Sid = account.Sid,
                AccountDisplayName = account.DisplayName,
                Secret = secret,
                EnrolledAtUtc = now,
                LastAcceptedStep = acceptedStep,
                LastUsedAtUtc = now,
            }, cancellationToken).ConfigureAwait(false);

            // The session's pending-enrolment state is cleared only after EnrolAsync succeeds. If
            // EnrolAsync throws, the secret has already been taken and the enrolment must be begun
            // again.
            portalSessions.CompleteSecondFactorEnrolment(token);

            return Results.NoContent();
        }
        finally
        {
            // The secret is zeroed even after EnrolAsync has been handed it, so the registration
            // must not depend on this array remaining intact.
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    private static async Task<IResult> ChangePasswordAsync(
        HttpContext context,
        [FromServices] PortalSessionStore portalSessions,
        [FromServices] IWindowsPasswordChanger changer,
        [FromServices] ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var logger = loggerFactory.CreateLogger("BelteRia.Portal.Password");

        var token = PortalToken(context);
        var account = token is null ? null : portalSessions.Account(token);

        if (token is null || account is null)
        {
            return Results.Json(ProblemResponse.SessionExpired, statusCode: StatusCodes.Status401Unauthorized);
        }

        using var request = await AccountPayload.ReadAsync(context.Request.Body, cancellationToken).ConfigureAwait(false);

        // Both passwords must be present; an enrolment-shaped body reaches here with empty spans
        // and is rejected.
        if (request is null || request.CurrentPassword.IsEmpty || request.NewPassword.IsEmpty)
        {
            return Results.BadRequest(ProblemResponse.MalformedRequest);
        }

        // The current password is checked even though the session still holds it: a change is authority over
        // the account, and a stolen session token is exactly the thing that must not be able to take it.
        // Domain comes from the session's own account, never from anything the request supplied.
        var result = changer.Change(account.DomainName, account.SamAccountName, request.CurrentPassword, request.NewPassword);

        if (result.Outcome != PasswordChangeOutcome.Changed)
        {
            // Result.Message is logged as it stands, so the changer must not put either password
            // into it.
            logger.LogWarning(
                "Password change refused for {Account} ({Sid}): {Outcome}. {Detail}",
                account.DisplayName,
                account.Sid,
                result.Outcome,
                result.Message);

            return Results.Json(ProblemResponse.ForPasswordChange(result.Outcome), statusCode: StatusCodes.Status400BadRequest);
        }

        // The new password becomes the one the session holds from now on.
        portalSessions.ReplacePassword(token, request.NewPassword);

        // Names the account, never the password.
        logger.LogInformation("{Account} ({Sid}) changed their own Windows password through the portal.", account.DisplayName, account.Sid);

        return Results.NoContent();
    }

    /// <summary>
    /// The provisioning URI's issuer: the customer name, so an authenticator groups this console with that
    /// customer's other products. The product name stands in when no customer name has been set.
    /// </summary>
    private static async Task<string> IssuerAsync(IPortalBrandingStore branding, CancellationToken cancellationToken)
    {
        var settings = await branding.LoadAsync(cancellationToken).ConfigureAwait(false);
        var customerName = settings.Texts.CustomerName;

        // A whitespace-only customer name also falls back to the product name.
        return string.IsNullOrWhiteSpace(customerName) ? "BelteRia" : customerName;
    }

    /// <returns>One string per row, '1' where the cell is dark.</returns>
    private static IReadOnlyList<string> Rows(QrCode symbol)
    {
        var rows = new string[symbol.Size];

        for (var row = 0; row < symbol.Size; row++)
        {
            var line = new char[symbol.Size];

            for (var column = 0; column < symbol.Size; column++)
            {
                // The indexer takes the column first and the row second; swapping them would
                // transpose the symbol.
                line[column] = symbol[column, row] ? '1' : '0';
            }

            rows[row] = new string(line);
        }

        return rows;
    }

    /// <summary>
    /// The signed-in token from an <c>Authorization: Qualavo</c> header, or <c>null</c> when the header is
    /// absent or not an Qualavo token. A missing session is the caller's decision about what to answer with.
    /// </summary>
    private static string? PortalToken(HttpContext context)
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        // The scheme match is case-sensitive and needs the trailing space, so a header such as
        // "qualavo x" or "Qualavo" alone yields null.
        var scheme = "Qualavo ";

        if (string.IsNullOrEmpty(authorization) || !authorization.StartsWith(scheme, StringComparison.Ordinal))
        {
            return null;
        }

        var token = authorization[scheme.Length..].Trim();

        return token.Length == 0 ? null : token;
    }
}
