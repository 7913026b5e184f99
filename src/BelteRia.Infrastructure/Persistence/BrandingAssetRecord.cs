namespace BelteRia.Infrastructure.Persistence;

/// <summary>One brand image (logo or watermark) with its stored rendition's
/// metadata (dimensions, byte size and digest).</summary>
public sealed class BrandingAssetRecord
{
    /// <summary>
    /// Which image this is, logo or watermark; at most one stored rendition per kind.
    /// </summary>
    public required string Kind { get; set; }

    public required string ContentType { get; set; }
    public required int Width { get; set; }
    public required int Height { get; set; }
    /// <summary>
    /// Size of the stored rendition, not of the uploaded file.
    /// </summary>
    public required int ByteCount { get; set; }
    public required string Sha256 { get; set; }
    public required DateTimeOffset UpdatedAtUtc { get; set; }
}
