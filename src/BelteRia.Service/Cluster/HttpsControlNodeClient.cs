using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using BelteRia.Application.Security;
using BelteRia.Contracts.Cluster;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Security;
using Microsoft.Extensions.Logging;

namespace BelteRia.Service.Cluster;

/// <summary>
/// <see cref="IControlNodeClient"/> over HTTPS, authenticated with Negotiate as the service's own
/// Windows account (the machine account for a service running as LocalSystem).
/// </summary>
/// <remarks>The named <see cref="HttpClientName"/> client carries the control node's address; its handler comes from
/// <see cref="CreateHandler"/>.</remarks>
public sealed class HttpsControlNodeClient(IHttpClientFactory clients, ILogger<HttpsControlNodeClient> logger) : IControlNodeClient
{
    /// <summary>The name of the client registered for the control node.</summary>
    public const string HttpClientName = "BelteRia.ControlNode";

    /// <summary>
    /// The handler for the control node: the service's Windows credentials, and, when a thumbprint
    /// is pinned, the control node's certificate accepted only if it is that one (SHA-1 for 40 hex
    /// digits, SHA-256 for 64; spaces ignored). Without a pin the usual chain validation applies.
    /// </summary>
    public static HttpClientHandler CreateHandler(string? pinnedThumbprint)
    {
        var pin = pinnedThumbprint?.Replace(" ", string.Empty).Trim();
        var handler = new HttpClientHandler { UseDefaultCredentials = true };
        if (!string.IsNullOrEmpty(pin))
        {
            handler.ServerCertificateCustomValidationCallback = (_, certificate, _, _) => MatchesPin(certificate, pin);
        }

        return handler;
    }

    internal static bool MatchesPin(X509Certificate2? certificate, string pin)
    {
        if (certificate is null)
        {
            return false;
        }

        var actual = pin.Length == 40
            ? certificate.GetCertHashString(HashAlgorithmName.SHA1)
            : certificate.GetCertHashString(HashAlgorithmName.SHA256);
        return string.Equals(actual, pin, StringComparison.OrdinalIgnoreCase);
    }

    public async Task<SecondFactorVerdict?> VerifySecondFactorAsync(WindowsAccount account, string? code, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);

        var answer = await PostAsync<ClusterSecondFactorRequest, ClusterSecondFactorResponse>(
            "/api/cluster/second-factor",
            new ClusterSecondFactorRequest(account.Sid, account.DisplayName, code ?? string.Empty),
            cancellationToken).ConfigureAwait(false);

        // A verdict this node does not know (or a bare number) is no answer.
        return answer is not null && Enum.TryParse<SecondFactorVerdict>(answer.Verdict, out var verdict) && Enum.IsDefined(verdict)
            ? verdict
            : null;
    }

    public async Task<(SecondFactorMode Mode, bool Enrolled)?> SecondFactorStatusAsync(string? sid, CancellationToken cancellationToken = default)
    {
        var answer = await PostAsync<ClusterSecondFactorRequest, ClusterSecondFactorStatus>(
            "/api/cluster/second-factor/status",
            new ClusterSecondFactorRequest(sid ?? string.Empty, string.Empty, string.Empty),
            cancellationToken).ConfigureAwait(false);

        return answer is not null && Enum.TryParse<SecondFactorMode>(answer.Mode, out var mode) && Enum.IsDefined(mode)
            ? (mode, answer.Enrolled)
            : null;
    }

    public async Task<bool> EnrolSecondFactorAsync(SecondFactorRegistration registration, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(registration);

        using var response = await SendAsync(
            "/api/cluster/second-factor/enrol",
            new ClusterSecondFactorEnrolment(registration.Sid, registration.AccountDisplayName, Convert.ToBase64String(registration.Secret), registration.EnrolledAtUtc),
            cancellationToken).ConfigureAwait(false);
        return response is not null;
    }

    public async Task<bool> ReportSeatsAsync(ClusterSeatRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync("/api/cluster/seats", request, cancellationToken).ConfigureAwait(false);
        return response is not null;
    }

    public Task<ClusterSeatResponse?> RequestSeatAsync(ClusterSeatRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<ClusterSeatRequest, ClusterSeatResponse>("/api/cluster/seats", request, cancellationToken);

    public Task<ClusterPrintBindingResponse?> ResolvePrintBindingAsync(ClusterPrintBindingRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<ClusterPrintBindingRequest, ClusterPrintBindingResponse>("/api/cluster/print-binding", request, cancellationToken);

    public async Task<bool> SendPrintJobAsync(ClusterPrintJob job, CancellationToken cancellationToken = default)
    {
        // A 409 (the agent is not connected there) or a failed send is no answer either.
        using var response = await SendAsync("/api/cluster/print-job", job, cancellationToken).ConfigureAwait(false);
        return response is not null;
    }

    public Task<ClusterPrintResults?> TakePrintResultsAsync(CancellationToken cancellationToken = default) =>
        PostAsync<object?, ClusterPrintResults>("/api/cluster/print-results", null, cancellationToken);

    private async Task<TAnswer?> PostAsync<TBody, TAnswer>(string path, TBody body, CancellationToken cancellationToken)
        where TAnswer : class
    {
        using var response = await SendAsync(path, body, cancellationToken).ConfigureAwait(false);
        if (response is null)
        {
            return null;
        }

        try
        {
            return await response.Content.ReadFromJsonAsync<TAnswer>(ClusterProtocol.Json, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            logger.LogWarning(exception, "The control node's answer to {Path} could not be read.", path);
            return null;
        }
    }

    /// <summary>The control node's successful response, or null when it did not answer or refused.</summary>
    private async Task<HttpResponseMessage?> SendAsync<TBody>(string path, TBody body, CancellationToken cancellationToken)
    {
        try
        {
            var response = await clients.CreateClient(HttpClientName)
                .PostAsJsonAsync(path, body, ClusterProtocol.Json, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return response;
            }

            // A 401 here most often means the control node does not list this machine's SID.
            logger.LogWarning("The control node answered {Path} with {Status}.", path, (int)response.StatusCode);
            response.Dispose();
            return null;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A timeout is a TaskCanceledException whose token is not the caller's.
            logger.LogWarning("The control node did not answer {Path}: {Reason}", path, exception.Message);
            return null;
        }
    }
}
