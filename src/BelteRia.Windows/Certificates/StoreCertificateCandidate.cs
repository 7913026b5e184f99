namespace BelteRia.Windows.Certificates;

/// <summary>
/// One certificate found in Local Computer\Personal, with whether the HTTPS listener could serve it.
/// </summary>
public sealed record StoreCertificateCandidate
{
    /// <summary>SHA-1 thumbprint, upper-case hex.</summary>
    public required string Thumbprint { get; init; }

    /// <summary>Subject distinguished name.</summary>
    public required string Subject { get; init; }

    /// <summary>Issuer distinguished name.</summary>
    public required string Issuer { get; init; }

    /// <summary>End of validity, in UTC.</summary>
    public DateTime NotAfterUtc { get; init; }

    /// <summary>Whether the private key is present and usable by the service account.</summary>
    public bool IsUsable { get; init; }

    /// <summary>Why the certificate cannot be served; null when <see cref="IsUsable"/>.</summary>
    public string? Impediment { get; init; }
}
