using System.Diagnostics.CodeAnalysis;

namespace BelteRia.Domain.Certificates;

/// <summary>
/// The HTTPS certificate as stored: either a PKCS#12 copy of it, or a reference by thumbprint to
/// a certificate in the machine's store. <see cref="Origin"/> says where it came from.
/// </summary>
public sealed record StoredCertificate
{
    private StoredCertificate(byte[]? pkcs12, string? storeThumbprint, string origin)
    {
        Pkcs12 = pkcs12;
        StoreThumbprint = storeThumbprint;
        Origin = origin;
    }

    /// <summary>The certificate and its private key; null for a store reference.</summary>
    public byte[]? Pkcs12 { get; }

    /// <summary>The thumbprint in the machine store; null for a copy.</summary>
    public string? StoreThumbprint { get; }

    /// <summary>How it was obtained, e.g. Imported, SelfSigned, MachineStore.</summary>
    public string Origin { get; }

    [MemberNotNullWhen(true, nameof(StoreThumbprint))]
    [MemberNotNullWhen(false, nameof(Pkcs12))]
    public bool IsStoreReference => StoreThumbprint is not null;

    public static StoredCertificate FromCopy(byte[] pkcs12, string origin)
    {
        ArgumentNullException.ThrowIfNull(pkcs12);
        ArgumentException.ThrowIfNullOrWhiteSpace(origin);
        return new StoredCertificate(pkcs12, null, origin);
    }

    public static StoredCertificate FromStoreReference(string thumbprint, string origin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(thumbprint);
        ArgumentException.ThrowIfNullOrWhiteSpace(origin);
        return new StoredCertificate(null, thumbprint, origin);
    }
}
