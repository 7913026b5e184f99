namespace BelteRia.Domain.Branding;

/// <summary>What is known about one stored picture of the portal, without its bytes.</summary>
public sealed record BrandingAsset
{
    public required BrandingAssetKind Kind { get; init; }

    public required string ContentType { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public int ByteCount { get; init; }

    /// <summary>SHA-256 of the picture, as 64 hexadecimal digits.</summary>
    public required string Sha256 { get; init; }

    public required DateTimeOffset UpdatedAtUtc { get; init; }
}
