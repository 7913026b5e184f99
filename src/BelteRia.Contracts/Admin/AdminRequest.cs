using System.Text.Json.Serialization;

namespace BelteRia.Contracts.Admin;

/// <summary>
/// One operation the console asks of the service over the admin channel. The concrete type travels as
/// the <c>$type</c> discriminator, so the service reads back the exact request that was sent.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(GetServiceInfoRequest), "get-service-info")]
[JsonDerivedType(typeof(GetEngineHealthRequest), "get-engine-health")]
[JsonDerivedType(typeof(GetCertificateInfoRequest), "get-certificate-info")]
[JsonDerivedType(typeof(ImportCertificateRequest), "import-certificate")]
[JsonDerivedType(typeof(GenerateSelfSignedCertificateRequest), "generate-self-signed-certificate")]
[JsonDerivedType(typeof(ListStoreCertificatesRequest), "list-store-certificates")]
[JsonDerivedType(typeof(UseStoreCertificateRequest), "use-store-certificate")]
[JsonDerivedType(typeof(ListResourcesRequest), "list-resources")]
[JsonDerivedType(typeof(PublishResourceRequest), "publish-resource")]
[JsonDerivedType(typeof(DeleteResourceRequest), "delete-resource")]
[JsonDerivedType(typeof(ResolvePrincipalRequest), "resolve-principal")]
[JsonDerivedType(typeof(GrantResourceRequest), "grant-resource")]
[JsonDerivedType(typeof(RevokeResourceRequest), "revoke-resource")]
[JsonDerivedType(typeof(ListSessionsRequest), "list-sessions")]
[JsonDerivedType(typeof(DisconnectSessionRequest), "disconnect-session")]
[JsonDerivedType(typeof(EndSessionRequest), "end-session")]
[JsonDerivedType(typeof(ListAuditRequest), "list-audit")]
[JsonDerivedType(typeof(GetBrandingRequest), "get-branding")]
[JsonDerivedType(typeof(SetBrandingColorsRequest), "set-branding-colors")]
[JsonDerivedType(typeof(SetBrandingTextsRequest), "set-branding-texts")]
[JsonDerivedType(typeof(SetBrandingAssetRequest), "set-branding-asset")]
[JsonDerivedType(typeof(ClearBrandingAssetRequest), "clear-branding-asset")]
[JsonDerivedType(typeof(ResetBrandingRequest), "reset-branding")]
[JsonDerivedType(typeof(GetTransferSettingsRequest), "get-transfer-settings")]
[JsonDerivedType(typeof(SetTransferSettingsRequest), "set-transfer-settings")]
[JsonDerivedType(typeof(GetLicenseStatusRequest), "get-license-status")]
[JsonDerivedType(typeof(RenewLicenseNowRequest), "renew-license-now")]
[JsonDerivedType(typeof(ActivateLicenseRequest), "activate-license")]
[JsonDerivedType(typeof(IssuePrintAgentCodeRequest), "issue-print-agent-code")]
[JsonDerivedType(typeof(ListPrintAgentsRequest), "list-print-agents")]
[JsonDerivedType(typeof(RevokePrintAgentRequest), "revoke-print-agent")]
[JsonDerivedType(typeof(GetSecondFactorRequest), "get-second-factor")]
[JsonDerivedType(typeof(SetSecondFactorModeRequest), "set-second-factor-mode")]
[JsonDerivedType(typeof(ResetSecondFactorRequest), "reset-second-factor")]
public abstract record AdminRequest;
