using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.Services;

/// <summary>
/// Thin client over the admin channel.
/// </summary>
public interface IAdminGateway
{
    /// <summary>Service metadata: version, build, start time and cluster role.</summary>
    Task<AdminResult<ServiceInfoResponse>> GetServiceInfoAsync(CancellationToken cancellationToken = default);

    /// <summary>The engine's latest health reading.</summary>
    Task<AdminResult<EngineHealthResponse>> GetEngineHealthAsync(CancellationToken cancellationToken = default);

    /// <summary>The server certificate currently bound, if any.</summary>
    Task<AdminResult<CertificateInfoResponse>> GetCertificateAsync(CancellationToken cancellationToken = default);

    /// <summary>Imports and binds a PKCS#12 (PFX) server certificate.</summary>
    Task<AdminResult<CertificateInfoResponse>> ImportCertificateAsync(byte[] pkcs12, CancellationToken cancellationToken = default);

    /// <summary>Generates and binds a self-signed server certificate.</summary>
    Task<AdminResult<CertificateInfoResponse>> GenerateSelfSignedCertificateAsync(string? subjectName = null, CancellationToken cancellationToken = default);

    /// <summary>Certificates already in the local machine store that can be bound.</summary>
    Task<AdminResult<StoreCertificateListResponse>> ListStoreCertificatesAsync(CancellationToken cancellationToken = default);

    /// <summary>Binds a certificate already in the machine store by thumbprint.</summary>
    Task<AdminResult<CertificateInfoResponse>> UseStoreCertificateAsync(string thumbprint, CancellationToken cancellationToken = default);

    /// <summary>All published resources.</summary>
    Task<AdminResult<ResourceListResponse>> ListResourcesAsync(CancellationToken cancellationToken = default);

    /// <summary>Publishes a new resource.</summary>
    Task<AdminResult<ResourceResponse>> PublishResourceAsync(PublishResourceRequest request, CancellationToken cancellationToken = default);

    /// <summary>Deletes a resource.</summary>
    Task<AdminResult<AdminAcknowledgedResponse>> DeleteResourceAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Pre-resolves a user/group name to its identity (principal pickers).</summary>
    Task<AdminResult<PrincipalResponse>> ResolvePrincipalAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>Grants a user/group access to a resource.</summary>
    Task<AdminResult<GrantResponse>> GrantAsync(Guid resourceId, string principalName, CancellationToken cancellationToken = default);

    /// <summary>Revokes a principal's access to a resource.</summary>
    Task<AdminResult<AdminAcknowledgedResponse>> RevokeAsync(Guid resourceId, string principalSid, CancellationToken cancellationToken = default);

    /// <summary>Active tunnel sessions.</summary>
    Task<AdminResult<SessionListResponse>> ListSessionsAsync(CancellationToken cancellationToken = default);

    /// <summary>Cuts a tunnel session's connection and leaves its Windows session running.</summary>
    Task<AdminResult<AdminAcknowledgedResponse>> DisconnectSessionAsync(string connectionId, CancellationToken cancellationToken = default);

    /// <summary>Cuts a tunnel session's connection and logs its Windows session off.</summary>
    Task<AdminResult<AdminAcknowledgedResponse>> EndSessionAsync(string connectionId, CancellationToken cancellationToken = default);

    /// <summary>Recent audit records (defaults to 200).</summary>
    Task<AdminResult<AuditListResponse>> ListAuditAsync(int limit = 200, CancellationToken cancellationToken = default);

    /// <summary>Current branding overlay.</summary>
    Task<AdminResult<BrandingResponse>> GetBrandingAsync(CancellationToken cancellationToken = default);

    /// <summary>Sets the color overrides.</summary>
    Task<AdminResult<BrandingResponse>> SetBrandingColorsAsync(string primary, string accent, string background, CancellationToken cancellationToken = default);

    /// <summary>Sets the brand names and display strings.</summary>
    Task<AdminResult<BrandingResponse>> SetBrandingTextsAsync(SetBrandingTextsRequest request, CancellationToken cancellationToken = default);

    /// <summary>Uploads a brand asset of the given kind.</summary>
    Task<AdminResult<BrandingResponse>> SetBrandingAssetAsync(string kind, byte[] content, CancellationToken cancellationToken = default);

    /// <summary>Removes a brand asset override.</summary>
    Task<AdminResult<BrandingResponse>> ClearBrandingAssetAsync(string kind, CancellationToken cancellationToken = default);

    /// <summary>Drops the whole branding overlay.</summary>
    Task<AdminResult<BrandingResponse>> ResetBrandingAsync(CancellationToken cancellationToken = default);

    /// <summary>Current file-transfer settings.</summary>
    Task<AdminResult<TransferSettingsResponse>> GetTransferSettingsAsync(CancellationToken cancellationToken = default);

    /// <summary>Saves the transfer settings.</summary>
    Task<AdminResult<TransferSettingsResponse>> SetTransferSettingsAsync(SetTransferSettingsRequest request, CancellationToken cancellationToken = default);

    /// <summary>Second-factor mode and per-user records.</summary>
    Task<AdminResult<SecondFactorResponse>> GetSecondFactorAsync(CancellationToken cancellationToken = default);

    /// <summary>Sets the second-factor mode.</summary>
    Task<AdminResult<SecondFactorResponse>> SetSecondFactorModeAsync(string mode, CancellationToken cancellationToken = default);

    /// <summary>Removes a user's second-factor enrollment.</summary>
    Task<AdminResult<SecondFactorResponse>> ResetSecondFactorAsync(string sid, CancellationToken cancellationToken = default);

    // ---------------- License / cloud account ----------------

    /// <summary>Current license status.</summary>
    Task<AdminResult<LicenseStatusResponse>> GetLicenseStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>Renews the license right now.</summary>
    Task<AdminResult<LicenseStatusResponse>> RenewLicenseNowAsync(CancellationToken cancellationToken = default);

    /// <summary>Activates the license with an activation code.</summary>
    Task<AdminResult<LicenseStatusResponse>> ActivateLicenseAsync(string activationCode, CancellationToken cancellationToken = default);

    // ---------------- Local print agent (cloud printing) ----------------

    /// <summary>Paired local print agents.</summary>
    Task<AdminResult<PrintAgentListResponse>> ListPrintAgentsAsync(CancellationToken cancellationToken = default);

    /// <summary>Issues a pairing code for a print agent.</summary>
    Task<AdminResult<PrintAgentCodeResponse>> IssuePrintAgentCodeAsync(CancellationToken cancellationToken = default);

    /// <summary>Revokes a paired agent (by its agent id).</summary>
    Task<AdminResult<AdminAcknowledgedResponse>> RevokePrintAgentAsync(string agentId, CancellationToken cancellationToken = default);
}
