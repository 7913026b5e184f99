namespace BelteRia.Licensing.Protocol;

/// <summary>
/// Sends one request to the licensing manager. Failures to reach it surface as
/// <see cref="HttpRequestException"/>, <see cref="TaskCanceledException"/> or <see cref="IOException"/>.
/// </summary>
public interface IManagerHttpTransport
{
    /// <summary>Sends <paramref name="body"/> (empty for none) with the signed headers, when given.</summary>
    Task<ManagerHttpResponse> SendAsync(
        HttpMethod method,
        Uri uri,
        SignedRequestHeaders? headers,
        ReadOnlyMemory<byte> body,
        CancellationToken cancellationToken);
}
