/*
 * Builds an HTTP request from a method, URI, optional body and optional signed headers, sends it
 * through the injected client, and reduces the response to a status code, a retry delay and a
 * body. A non-empty body is copied into a byte array and labelled as UTF-8 JSON. The response body
 * is read in full before the response is disposed, so the returned bytes outlive it. A Retry-After
 * header becomes a relative wait that is never negative.
 */
using System.Net.Http.Headers;
using BelteRia.Licensing.Protocol;

namespace BelteRia.Infrastructure.Licensing;

/// <summary>
/// Sends licensing protocol requests through an <see cref="HttpClient"/>.
/// </summary>
public sealed class HttpManagerTransport : IManagerHttpTransport
{
    private readonly HttpClient httpClient;

    /// <summary>
    /// Initializes a new instance of the <see cref="HttpManagerTransport"/> class.
    /// </summary>
    /// <param name="httpClient">HTTP client used for Licensing Manager requests.</param>
    public HttpManagerTransport(HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        this.httpClient = httpClient;
    }

    /// <inheritdoc />
    public async Task<ManagerHttpResponse> SendAsync(
        HttpMethod method,
        Uri uri,
        SignedRequestHeaders? headers,
        ReadOnlyMemory<byte> body,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(method);
        ArgumentNullException.ThrowIfNull(uri);
        // Disposing the request at the end of the method also disposes any content attached below.
        using var request = new HttpRequestMessage(method, uri);
        if (!body.IsEmpty)
        {
            var content = new ByteArrayContent(body.ToArray());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
            {
                CharSet = "utf-8",
            };
            request.Content = content;
        }

        // Headers are added without validation so the signed values go out unchanged. The boolean
        // result is discarded, so a header the collection refuses is dropped silently.
        if (headers is not null)
        {
            _ = request.Headers.TryAddWithoutValidation("X-Qualavo-Installation", headers.Installation);
            _ = request.Headers.TryAddWithoutValidation("X-Qualavo-Timestamp", headers.Timestamp);
            _ = request.Headers.TryAddWithoutValidation("X-Qualavo-Nonce", headers.Nonce);
            _ = request.Headers.TryAddWithoutValidation("X-Qualavo-Signature", headers.Signature);
        }

        using var response = await this.httpClient
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        var responseBody = await response.Content
            .ReadAsByteArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        var retryAfter = ReadRetryAfter(response.Headers.RetryAfter);
        // An empty response body becomes null, so callers can tell "no body" from a body.
        return new ManagerHttpResponse(
            (int)response.StatusCode,
            retryAfter,
            responseBody.Length == 0 ? null : new ReadOnlyMemory<byte>(responseBody));
    }

    /// <summary>
    /// The delta form is clamped at zero. The date form becomes the time left from now: a date 30 s
    /// ahead gives about 30 s, and a date already past gives zero. With neither form present, the
    /// result is null.
    /// </summary>
    private static TimeSpan? ReadRetryAfter(RetryConditionHeaderValue? value)
    {
        if (value is null)
        {
            return null;
        }

        if (value.Delta is TimeSpan delta)
        {
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        }

        if (value.Date is DateTimeOffset date)
        {
            var wait = date - DateTimeOffset.UtcNow;
            return wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
        }

        return null;
    }
}
