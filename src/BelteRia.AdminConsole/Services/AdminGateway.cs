/*
 * Each public method packs its arguments into one admin request and hands it to the private
 * SendAsync, which sends it over the shared channel client and returns an AdminResult instead of
 * throwing for channel problems. SendAsync checks the reply's type: the expected response type is
 * a success, an error response becomes a failure key made of "error." plus its code, and any other
 * reply is a protocol failure. Timeouts, access denials, channel exceptions and IO errors map to
 * fixed keys, with the exception message kept as detail. Byte payloads are base64-encoded before
 * sending. The client field is the only state the methods share.
 */
using System.IO;
using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.Services;

/// <summary>
/// Runs admin operations in the service over the admin channel, mapping any channel failure to a
/// translatable failure key rather than raw exception text.
/// </summary>
public sealed class AdminGateway : IAdminGateway
{
    /// <summary>
    /// The one client that every request goes through; it is set once in the constructor and never
    /// replaced.
    /// </summary>
    private readonly AdminChannelClient client;

    /// <param name="client">The channel client; a local default is supplied when omitted.</param>
    public AdminGateway(AdminChannelClient? client = null)
    {
        // Without an injected client, one is built with "." and null as arguments; the
        // constructor's own comment calls this the local default.
        this.client = client ?? new AdminChannelClient(".", null);
    }

    /// <inheritdoc />
    public Task<AdminResult<ServiceInfoResponse>> GetServiceInfoAsync(CancellationToken cancellationToken = default) =>
        this.SendAsync<ServiceInfoResponse>(new GetServiceInfoRequest(), cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<EngineHealthResponse>> GetEngineHealthAsync(CancellationToken cancellationToken = default) =>
        this.SendAsync<EngineHealthResponse>(new GetEngineHealthRequest(), cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<CertificateInfoResponse>> GetCertificateAsync(CancellationToken cancellationToken = default) =>
        this.SendAsync<CertificateInfoResponse>(new GetCertificateInfoRequest(), cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<CertificateInfoResponse>> ImportCertificateAsync(byte[] pkcs12, CancellationToken cancellationToken = default)
    {
        // This method is not async, so a null array throws ArgumentNullException straight to the
        // caller rather than through the returned task.
        ArgumentNullException.ThrowIfNull(pkcs12);

        // The certificate bytes travel as a base64 string, which grows the payload by about a
        // third: three bytes become four characters, so a 3,000-byte PKCS#12 file is sent as 4,000
        // characters.
        return this.SendAsync<CertificateInfoResponse>(
            new ImportCertificateRequest { Pkcs12Base64 = Convert.ToBase64String(pkcs12) },
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<AdminResult<CertificateInfoResponse>> GenerateSelfSignedCertificateAsync(string? subjectName = null, CancellationToken cancellationToken = default) =>
        this.SendAsync<CertificateInfoResponse>(
            new GenerateSelfSignedCertificateRequest { SubjectName = subjectName },
            cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<StoreCertificateListResponse>> ListStoreCertificatesAsync(CancellationToken cancellationToken = default) =>
        this.SendAsync<StoreCertificateListResponse>(new ListStoreCertificatesRequest(), cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<CertificateInfoResponse>> UseStoreCertificateAsync(string thumbprint, CancellationToken cancellationToken = default) =>
        this.SendAsync<CertificateInfoResponse>(
            new UseStoreCertificateRequest { Thumbprint = thumbprint },
            cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<ResourceListResponse>> ListResourcesAsync(CancellationToken cancellationToken = default) =>
        this.SendAsync<ResourceListResponse>(new ListResourcesRequest(), cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<ResourceResponse>> PublishResourceAsync(PublishResourceRequest request, CancellationToken cancellationToken = default) =>
        this.SendAsync<ResourceResponse>(request, cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<AdminAcknowledgedResponse>> DeleteResourceAsync(Guid id, CancellationToken cancellationToken = default) =>
        this.SendAsync<AdminAcknowledgedResponse>(new DeleteResourceRequest { Id = id }, cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<PrincipalResponse>> ResolvePrincipalAsync(string name, CancellationToken cancellationToken = default) =>
        this.SendAsync<PrincipalResponse>(new ResolvePrincipalRequest { Name = name }, cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<GrantResponse>> GrantAsync(Guid resourceId, string principalName, CancellationToken cancellationToken = default) =>
        this.SendAsync<GrantResponse>(
            new GrantResourceRequest { ResourceId = resourceId, PrincipalName = principalName },
            cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<AdminAcknowledgedResponse>> RevokeAsync(Guid resourceId, string principalSid, CancellationToken cancellationToken = default) =>
        this.SendAsync<AdminAcknowledgedResponse>(
            new RevokeResourceRequest { ResourceId = resourceId, PrincipalSid = principalSid },
            cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<SessionListResponse>> ListSessionsAsync(CancellationToken cancellationToken = default) =>
        this.SendAsync<SessionListResponse>(new ListSessionsRequest(), cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<AdminAcknowledgedResponse>> DisconnectSessionAsync(string connectionId, CancellationToken cancellationToken = default) =>
        this.SendAsync<AdminAcknowledgedResponse>(
            new DisconnectSessionRequest { ConnectionId = connectionId },
            cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<AdminAcknowledgedResponse>> EndSessionAsync(string connectionId, CancellationToken cancellationToken = default) =>
        this.SendAsync<AdminAcknowledgedResponse>(
            new EndSessionRequest { ConnectionId = connectionId },
            cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<AuditListResponse>> ListAuditAsync(int limit = 200, CancellationToken cancellationToken = default) =>
        this.SendAsync<AuditListResponse>(new ListAuditRequest { Limit = limit }, cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<BrandingResponse>> GetBrandingAsync(CancellationToken cancellationToken = default) =>
        this.SendAsync<BrandingResponse>(new GetBrandingRequest(), cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<TransferSettingsResponse>> GetTransferSettingsAsync(CancellationToken cancellationToken = default) =>
        this.SendAsync<TransferSettingsResponse>(new GetTransferSettingsRequest(), cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<TransferSettingsResponse>> SetTransferSettingsAsync(SetTransferSettingsRequest request, CancellationToken cancellationToken = default) =>
        this.SendAsync<TransferSettingsResponse>(request, cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<SecondFactorResponse>> GetSecondFactorAsync(CancellationToken cancellationToken = default) =>
        this.SendAsync<SecondFactorResponse>(new GetSecondFactorRequest(), cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<SecondFactorResponse>> SetSecondFactorModeAsync(string mode, CancellationToken cancellationToken = default) =>
        this.SendAsync<SecondFactorResponse>(new SetSecondFactorModeRequest { Mode = mode }, cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<SecondFactorResponse>> ResetSecondFactorAsync(string sid, CancellationToken cancellationToken = default) =>
        this.SendAsync<SecondFactorResponse>(new ResetSecondFactorRequest { Sid = sid }, cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<BrandingResponse>> SetBrandingColorsAsync(string primary, string accent, string background, CancellationToken cancellationToken = default) =>
        this.SendAsync<BrandingResponse>(
            new SetBrandingColorsRequest { Primary = primary, Accent = accent, Background = background },
            cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<BrandingResponse>> SetBrandingTextsAsync(SetBrandingTextsRequest request, CancellationToken cancellationToken = default) =>
        this.SendAsync<BrandingResponse>(request, cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<BrandingResponse>> SetBrandingAssetAsync(string kind, byte[] content, CancellationToken cancellationToken = default)
    {
        // The same synchronous null check as certificate import, so a missing asset fails at the
        // call and not inside the task.
        ArgumentNullException.ThrowIfNull(content);

        // The asset bytes are sent base64-encoded and the kind string is passed on exactly as
        // given; no check is made on it here.
        return this.SendAsync<BrandingResponse>(
            new SetBrandingAssetRequest { Kind = kind, ContentBase64 = Convert.ToBase64String(content) },
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<AdminResult<BrandingResponse>> ClearBrandingAssetAsync(string kind, CancellationToken cancellationToken = default) =>
        this.SendAsync<BrandingResponse>(new ClearBrandingAssetRequest { Kind = kind }, cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<BrandingResponse>> ResetBrandingAsync(CancellationToken cancellationToken = default) =>
        this.SendAsync<BrandingResponse>(new ResetBrandingRequest(), cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<LicenseStatusResponse>> GetLicenseStatusAsync(CancellationToken cancellationToken = default) =>
        this.SendAsync<LicenseStatusResponse>(new GetLicenseStatusRequest(), cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<LicenseStatusResponse>> RenewLicenseNowAsync(CancellationToken cancellationToken = default) =>
        this.SendAsync<LicenseStatusResponse>(new RenewLicenseNowRequest(), cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<LicenseStatusResponse>> ActivateLicenseAsync(string activationCode, CancellationToken cancellationToken = default) =>
        this.SendAsync<LicenseStatusResponse>(
            new ActivateLicenseRequest { ActivationCode = activationCode },
            cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<PrintAgentListResponse>> ListPrintAgentsAsync(CancellationToken cancellationToken = default) =>
        this.SendAsync<PrintAgentListResponse>(new ListPrintAgentsRequest(), cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<PrintAgentCodeResponse>> IssuePrintAgentCodeAsync(CancellationToken cancellationToken = default) =>
        this.SendAsync<PrintAgentCodeResponse>(new IssuePrintAgentCodeRequest(), cancellationToken);

    /// <inheritdoc />
    public Task<AdminResult<AdminAcknowledgedResponse>> RevokePrintAgentAsync(string agentId, CancellationToken cancellationToken = default) =>
        this.SendAsync<AdminAcknowledgedResponse>(
            new RevokePrintAgentRequest { AgentId = agentId },
            cancellationToken);

    /// <summary>
    /// Every public method goes through this. T is the response type the caller expects, and the
    /// class constraint is what lets the switch below test the reply against it with a type
    /// pattern.
    /// </summary>
    private async Task<AdminResult<T>> SendAsync<T>(AdminRequest request, CancellationToken cancellationToken)
        where T : class
    {
        // Only four exception types are turned into failures below; cancellation and any other
        // exception still propagate out of the returned task.
        try
        {
            // ConfigureAwait(false) is used because nothing after the await needs the caller's
            // context; PageViewModel.RunAsync awaits this result with ConfigureAwait(true) and so
            // resumes on its own context.
            AdminResponse response = await this.client.SendAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);

            // The arms are tried in order. A reply of type T is a success. An AdminErrorResponse
            // with code "x" becomes the key "error.x", with its message kept verbatim as detail.
            // Anything else becomes "error.protocol" with both type names in the detail, for
            // example "Expected ResourceResponse but received AdminAcknowledgedResponse." when a
            // publish request gets an acknowledgement back.
            return response switch
            {
                T typed => AdminResult<T>.Ok(typed),
                AdminErrorResponse error => AdminResult<T>.Failed("error." + error.Code, error.Message),
                _ => AdminResult<T>.Failed(
                    "error.protocol",
                    $"Expected {typeof(T).Name} but received {response.GetType().Name}."),
            };
        }
        catch (TimeoutException timeout)
        {
            // A timeout is reported with the same "error.unreachable" key as an IO failure, so the
            // user sees one translated message for both and only the detail text tells them apart.
            return AdminResult<T>.Failed("error.unreachable", timeout.Message);
        }
        catch (UnauthorizedAccessException access)
        {
            // An access denial on the channel gets its own "error.denied" key, so it is shown
            // separately from the service being unreachable.
            return AdminResult<T>.Failed("error.denied", access.Message);
        }
        catch (AdminChannelException channel)
        {
            // A channel exception shares "error.protocol" with a reply of the wrong type, so the
            // page shows the same translated message for both.
            return AdminResult<T>.Failed("error.protocol", channel.Message);
        }
        catch (IOException io)
        {
            // Any IOException not caught above also counts as the service being unreachable, with
            // the exception text kept as detail.
            return AdminResult<T>.Failed("error.unreachable", io.Message);
        }
    }
}
