namespace BelteRia.Contracts.Admin;

/// <summary>Asks which HTTPS certificate the portal serves.</summary>
public sealed record GetCertificateInfoRequest : AdminRequest;

/// <summary>Replaces the HTTPS certificate with a PKCS#12 (PFX) file.</summary>
public sealed record ImportCertificateRequest : AdminRequest
{
    public required string Pkcs12Base64 { get; init; }
}

/// <summary>Replaces the HTTPS certificate with a newly generated self-signed one.</summary>
public sealed record GenerateSelfSignedCertificateRequest : AdminRequest
{
    /// <summary>Null lets the service choose the subject.</summary>
    public string? SubjectName { get; init; }
}

/// <summary>Lists the certificates of the machine's personal store.</summary>
public sealed record ListStoreCertificatesRequest : AdminRequest;

/// <summary>Serves a certificate of the machine store, named by thumbprint.</summary>
public sealed record UseStoreCertificateRequest : AdminRequest
{
    public required string Thumbprint { get; init; }
}

/// <summary>The HTTPS certificate the portal serves and where it came from.</summary>
public sealed record CertificateInfoResponse : AdminResponse
{
    public required string Subject { get; init; }

    public required string Issuer { get; init; }

    public required string Thumbprint { get; init; }

    public required DateTimeOffset NotBeforeUtc { get; init; }

    public required DateTimeOffset NotAfterUtc { get; init; }

    public bool IsSelfSigned { get; init; }

    /// <summary>How the certificate was obtained, e.g. <c>Imported</c> or <c>SelfSigned</c>.</summary>
    public required string Origin { get; init; }

    /// <summary>Whether the certificate is served from the machine store rather than kept by the service.</summary>
    public bool IsStoreReference { get; init; }
}

/// <summary>The certificates of the machine's personal store.</summary>
public sealed record StoreCertificateListResponse : AdminResponse
{
    public required IReadOnlyList<StoreCertificateResponse> Certificates { get; init; }
}

/// <summary>One certificate of the machine store, with the reason it cannot be served, if any.</summary>
public sealed record StoreCertificateResponse
{
    public required string Thumbprint { get; init; }

    public required string Subject { get; init; }

    public required string Issuer { get; init; }

    public required DateTimeOffset NotAfterUtc { get; init; }

    public required bool IsUsable { get; init; }

    public string? Impediment { get; init; }
}
