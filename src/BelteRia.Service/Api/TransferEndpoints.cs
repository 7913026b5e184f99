using BelteRia.Service.Sessions;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;

namespace BelteRia.Service.Api;

/// <summary>
/// The portal's side of file transfer: what a session's area contains, the bytes moving in
/// either direction, and removal.
/// </summary>
public static class TransferEndpoints
{
    public const string RateLimitPolicy = "transfer";

    public const string AuthorizationScheme = "Qualavo";

    public static void MapTransferApi(this IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        // Every transfer route shares the "transfer" rate-limit policy, which the host must
        // register under that exact name.
        RouteGroupBuilder files = endpoints.MapGroup("/api/session/files")
            .RequireRateLimiting(RateLimitPolicy);

        files.MapGet("/", Describe);
        files.MapPost("/", UploadAsync);
        files.MapGet("/{name}", Download);
        files.MapDelete("/{name}", Remove);
    }

    private static IResult Describe(HttpContext context, SessionTransferTokenStore tokens)
    {
        SessionTransferArea? area = Authorize(context, tokens);
        if (area is null) return Results.Unauthorized();

        IReadOnlyList<TransferredFile> files = area.List();

        return Results.Ok(new TransferAreaResponse
        {
            Path = area.Path,
            CanUpload = area.Settings.AllowUpload,
            CanDownload = area.Settings.AllowDownload,
            MaxFileBytes = area.Limits.MaxFileBytes,
            MaxSessionBytes = area.Limits.MaxSessionBytes,
            UsedBytes = files.Sum(static file => file.Bytes),
            Files = [.. files.Select(static file => new TransferFileResponse
            {
                Name = file.Name,
                Bytes = file.Bytes,
                ModifiedAtUtc = file.ModifiedAtUtc
            })]
        });
    }

    private static async Task<IResult> UploadAsync(
        HttpContext context,
        SessionTransferTokenStore tokens,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        SessionTransferArea? area = Authorize(context, tokens);
        if (area is null) return Results.Unauthorized();

        // Authentication is checked first, so a caller without a valid token learns nothing about
        // the area's upload setting.
        if (!area.Settings.AllowUpload) return Results.StatusCode(StatusCodes.Status403Forbidden);

        // The area holds the body to Transfer.MaxFileBytes itself; Kestrel's default of about
        // 30 MB would otherwise cut every larger upload short with 413.
        if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } bodySize)
            bodySize.MaxRequestBodySize = null;

        ILogger logger = loggerFactory.CreateLogger("BelteRia.Portal.Transfer");

        // The desktop cannot encode a space or an accented character into the request line, so
        // the name travels percent-encoded in a header and is decoded back here.
        string name = Uri.UnescapeDataString(context.Request.Headers["X-Qualavo-File-Name"].ToString());

        (TransferredFile? file, TransferRefusal refusal) = await area.WriteAsync(name, context.Request.Body, cancellationToken)
            .ConfigureAwait(false);

        // A stalled upload body is answered as a timeout and is neither logged nor given a reason
        // code, unlike every other refusal.
        if (refusal is TransferRefusal.NoProgress)
            return Results.StatusCode(StatusCodes.Status408RequestTimeout);

        if (refusal is not TransferRefusal.None)
        {
            logger.LogInformation(
                "Upload refused for session {ConnectionId}: {Refusal}.",
                area.ConnectionId, refusal);

            // Only an unusable name is the client's malformed input; every other refusal is a
            // conflict with the area's current limits or contents.
            int status = refusal is TransferRefusal.UnusableName
                ? StatusCodes.Status400BadRequest
                : StatusCodes.Status409Conflict;

            return Results.Json(new { error = Explain(refusal) }, statusCode: status);
        }

        // A refusal of None is the only path reaching here, and the null-forgiving dereference
        // relies on WriteAsync returning a file in that case.
        return Results.Ok(new TransferFileResponse
        {
            Name = file!.Name,
            Bytes = file.Bytes,
            ModifiedAtUtc = file.ModifiedAtUtc
        });
    }

    private static IResult Download(
        HttpContext context, SessionTransferTokenStore tokens, ILoggerFactory loggerFactory, string name)
    {
        SessionTransferArea? area = Authorize(context, tokens);
        if (area is null) return Results.Unauthorized();

        if (!area.Settings.AllowDownload) return Results.StatusCode(StatusCodes.Status403Forbidden);

        string? path = area.ResolveExisting(name);
        if (path is null) return Results.NotFound();

        // The length is read from disk at logging time, and the logged name is the resolved file's
        // name rather than the raw route value.
        loggerFactory.CreateLogger("BelteRia.Portal.Transfer").LogInformation(
            "Transfer OUT: session {ConnectionId}, account {AccountSid}, \"{FileName}\", {Bytes} bytes.",
            area.ConnectionId, area.AccountSid, Path.GetFileName(path), new FileInfo(path).Length);

        return Results.File(path, contentType: "application/octet-stream", fileDownloadName: Path.GetFileName(path));
    }

    private static IResult Remove(HttpContext context, SessionTransferTokenStore tokens, string name)
    {
        SessionTransferArea? area = Authorize(context, tokens);
        if (area is null) return Results.Unauthorized();

        return area.Remove(name) ? Results.NoContent() : Results.NotFound();
    }

    /// <summary>
    /// Authorizes a transfer request by its own credential — never by the browser's cookie
    /// session — and resolves the session it is allowed to return bytes for.
    /// </summary>
    private static SessionTransferArea? Authorize(HttpContext context, SessionTransferTokenStore tokens)
    {
        string header = context.Request.Headers.Authorization.ToString();
        // The scheme match is case-sensitive and needs the trailing space, so "qualavo x" or a bare
        // "Qualavo" is refused before any token lookup.
        if (string.IsNullOrEmpty(header) || !header.StartsWith(AuthorizationScheme + " ", StringComparison.Ordinal))
            return null;

        // The scheme prefix and its single space are cut off and the rest trimmed, so "Qualavo  abc
        // " resolves the token "abc"; a header with no token passes an empty string to Resolve.
        return tokens.Resolve(header[(AuthorizationScheme.Length + 1)..].Trim());
    }

    /// <summary>
    /// Unknown values fall back to "none" so the reason code is always one of a fixed set of
    /// strings.
    /// </summary>
    private static string Explain(TransferRefusal refusal) => refusal switch
    {
        TransferRefusal.UnusableName => "unusable-name",
        TransferRefusal.FileTooLarge => "file-too-large",
        TransferRefusal.SessionQuotaExceeded => "session-quota-exceeded",
        TransferRefusal.TooManyFiles => "too-many-files",
        TransferRefusal.NoProgress => "no-progress",
        _ => "none"
    };
}
