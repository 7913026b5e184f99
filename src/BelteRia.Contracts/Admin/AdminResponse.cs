using System.Text.Json.Serialization;

namespace BelteRia.Contracts.Admin;

/// <summary>
/// The service's answer to one <see cref="AdminRequest"/>: the operation's result, an
/// <see cref="AdminErrorResponse"/>, or an <see cref="AdminAcknowledgedResponse"/>. The concrete type
/// travels as the <c>$type</c> discriminator.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(AdminErrorResponse), "error")]
[JsonDerivedType(typeof(AdminAcknowledgedResponse), "acknowledged")]
[JsonDerivedType(typeof(ServiceInfoResponse), "service-info")]
[JsonDerivedType(typeof(EngineHealthResponse), "engine-health")]
[JsonDerivedType(typeof(CertificateInfoResponse), "certificate-info")]
[JsonDerivedType(typeof(StoreCertificateListResponse), "store-certificate-list")]
[JsonDerivedType(typeof(ResourceListResponse), "resource-list")]
[JsonDerivedType(typeof(ResourceResponse), "resource")]
[JsonDerivedType(typeof(GrantResponse), "grant")]
[JsonDerivedType(typeof(PrincipalResponse), "principal")]
[JsonDerivedType(typeof(SessionListResponse), "session-list")]
[JsonDerivedType(typeof(AuditListResponse), "audit-list")]
[JsonDerivedType(typeof(BrandingResponse), "branding")]
[JsonDerivedType(typeof(TransferSettingsResponse), "transfer-settings")]
[JsonDerivedType(typeof(LicenseStatusResponse), "license-status")]
[JsonDerivedType(typeof(PrintAgentCodeResponse), "print-agent-code")]
[JsonDerivedType(typeof(PrintAgentListResponse), "print-agent-list")]
[JsonDerivedType(typeof(SecondFactorResponse), "second-factor")]
public abstract record AdminResponse;

/// <summary>
/// A refused or failed operation. The console shows the text of key <c>error.{Code}</c> with
/// <see cref="Message"/> as the detail.
/// </summary>
public sealed record AdminErrorResponse : AdminResponse
{
    /// <summary>Kebab-case reason, e.g. <c>resource-not-found</c> or <c>malformed-request</c>.</summary>
    public required string Code { get; init; }

    public required string Message { get; init; }
}

/// <summary>
/// An operation that has nothing to report but its success, named by <see cref="Operation"/>
/// (e.g. <c>delete-resource</c>).
/// </summary>
public sealed record AdminAcknowledgedResponse : AdminResponse
{
    public required string Operation { get; init; }
}
