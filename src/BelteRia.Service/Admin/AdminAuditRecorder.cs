using BelteRia.Contracts.Admin;
using BelteRia.Domain.Auditing;

namespace BelteRia.Service.Admin;

/// <summary>
/// Enters the admin operations that change something into the audit trail, with who asked and how it came out.
/// Queries leave no record. No secret, activation or enrolment code, certificate or image content is written.
/// </summary>
public sealed class AdminAuditRecorder(IAuditTrail trail, TimeProvider time, ILogger<AdminAuditRecorder> logger)
{
    /// <summary>
    /// Records <paramref name="request"/> when it is a change: <see cref="AuditOutcome.Failed"/> when the host
    /// <paramref name="broke"/>, <see cref="AuditOutcome.Refused"/> for an <see cref="AdminErrorResponse"/>,
    /// otherwise <see cref="AuditOutcome.Succeeded"/>.
    /// </summary>
    public async Task RecordIfRelevantAsync(
        AdminRequest request, AdminResponse response, AdminCaller caller, bool broke, CancellationToken cancellationToken)
    {
        if (Describe(request, response) is not { } described)
        {
            return;
        }

        (string operation, string? target, string? change) = described;
        AdminErrorResponse? error = response as AdminErrorResponse;
        AuditEntry entry = new()
        {
            OccurredAtUtc = time.GetUtcNow(),
            Operation = operation,
            Outcome = broke ? AuditOutcome.Failed : error is null ? AuditOutcome.Succeeded : AuditOutcome.Refused,
            ActorSid = caller.Sid,
            ActorDisplayName = caller.DisplayName,
            Target = Clip(target, 400),
            Detail = Clip(error is null ? change : $"{error.Code}: {error.Message}", 1000),
        };

        try
        {
            await trail.RecordAsync(entry, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // The operation has already taken effect; reporting it to the console as failed would be untrue.
            logger.LogError(failure,
                "Admin operation {Operation} by {Caller} ({CallerSid}) came out {Outcome} but could not be entered in the audit trail.",
                entry.Operation, caller.DisplayName, caller.Sid, entry.Outcome);
        }
    }

    /// <summary>
    /// The operation name, what it acted on and, for a change carried out, what it set; null for a query.
    /// </summary>
    private static (string Operation, string? Target, string? Change)? Describe(AdminRequest request, AdminResponse response) => request switch
    {
        // The PFX and its content never enter the trail; the certificate now served is named by thumbprint.
        ImportCertificateRequest => ("import-certificate", (response as CertificateInfoResponse)?.Thumbprint, null),
        GenerateSelfSignedCertificateRequest generate => ("generate-self-signed-certificate",
            (response as CertificateInfoResponse)?.Thumbprint, (response as CertificateInfoResponse)?.Subject ?? generate.SubjectName),
        UseStoreCertificateRequest use => ("use-store-certificate", use.Thumbprint, null),
        PublishResourceRequest publish => ("publish-resource",
            ((response as ResourceResponse)?.Id ?? publish.Id)?.ToString(), $"{publish.Name} ({publish.Kind})"),
        DeleteResourceRequest delete => ("delete-resource", delete.Id.ToString(), null),
        GrantResourceRequest grant => ("grant-resource", grant.ResourceId.ToString(),
            response is GrantResponse granted ? $"{granted.PrincipalDisplayName} ({granted.PrincipalSid})" : grant.PrincipalName),
        RevokeResourceRequest revoke => ("revoke-resource", revoke.ResourceId.ToString(), revoke.PrincipalSid),
        DisconnectSessionRequest disconnect => ("disconnect-session", disconnect.ConnectionId, null),
        EndSessionRequest end => ("end-session", end.ConnectionId, null),
        SetBrandingColorsRequest colors => ("set-branding-colors", null, $"{colors.Primary} {colors.Accent} {colors.Background}"),
        SetBrandingTextsRequest => ("set-branding-texts", null, null),

        // The image itself stays out: only its kind is the target.
        SetBrandingAssetRequest asset => ("set-branding-asset", asset.Kind, null),
        ClearBrandingAssetRequest clear => ("clear-branding-asset", clear.Kind, null),
        ResetBrandingRequest => ("reset-branding", null, null),
        SetTransferSettingsRequest transfer => ("set-transfer-settings", null,
            $"{(transfer.Enabled ? "enabled" : "disabled")}, {transfer.Location}, upload {transfer.AllowUpload}, download {transfer.AllowDownload}"),
        RenewLicenseNowRequest => ("renew-license-now", null, (response as LicenseStatusResponse)?.State),

        // The activation code and the enrolment code are secrets: neither is named.
        ActivateLicenseRequest => ("activate-license", null, (response as LicenseStatusResponse)?.State),
        IssuePrintAgentCodeRequest => ("issue-print-agent-code", null, null),
        RevokePrintAgentRequest revokeAgent => ("revoke-print-agent", revokeAgent.AgentId, null),
        SetSecondFactorModeRequest mode => ("set-second-factor-mode", null, (response as SecondFactorResponse)?.Mode ?? mode.Mode),
        ResetSecondFactorRequest reset => ("reset-second-factor", reset.Sid, null),
        _ => null,
    };

    private static string? Clip(string? value, int length) => value is { Length: var size } && size > length ? value[..length] : value;
}
