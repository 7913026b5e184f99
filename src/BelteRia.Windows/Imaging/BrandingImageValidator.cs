using System.Security.Cryptography;
using BelteRia.Domain.Branding;
using SkiaSharp;

namespace BelteRia.Windows.Imaging;

/// <summary>
/// Accepts PNG or JPEG branding images up to 4 MB, decodes them and re-encodes them as PNG, so the
/// portal only ever serves pixels this product wrote. Anything else, SVG included, is refused.
/// </summary>
public static class BrandingImageValidator
{
    /// <summary>The largest image accepted, as the console states it: 4 MB.</summary>
    public const int MaxBytes = 4 * 1024 * 1024;

    private const string PngContentType = "image/png";

    /// <summary>
    /// Validates and re-encodes the image, stamping the asset with <paramref name="now"/>.
    /// </summary>
    /// <exception cref="BrandingImageException">The image is empty, too large, not PNG or JPEG, or cannot be decoded.</exception>
    public static ValidatedBrandingImage Validate(BrandingAssetKind kind, byte[] content, DateTimeOffset now)
    {
        if (content is null || content.Length == 0)
        {
            throw new BrandingImageException("The image is empty.");
        }

        if (content.Length > MaxBytes)
        {
            throw new BrandingImageException($"The image is {content.Length} bytes; at most {MaxBytes / (1024 * 1024)} MB is accepted.");
        }

        using SKData data = SKData.CreateCopy(content);
        using SKCodec? codec = SKCodec.Create(data);

        // The decoder recognises the format from the content itself, so a file's name or claimed
        // type plays no part; SVG is not a format the codec reads at all.
        if (codec is null || codec.EncodedFormat is not (SKEncodedImageFormat.Png or SKEncodedImageFormat.Jpeg))
        {
            throw new BrandingImageException("Only PNG and JPEG images are accepted.");
        }

        using SKBitmap? bitmap = SKBitmap.Decode(codec);
        if (bitmap is null || bitmap.Width <= 0 || bitmap.Height <= 0)
        {
            throw new BrandingImageException("The image could not be decoded.");
        }

        using SKData? encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        if (encoded is null)
        {
            throw new BrandingImageException("The image could not be re-encoded as PNG.");
        }

        byte[] png = encoded.ToArray();
        return new ValidatedBrandingImage
        {
            Asset = new BrandingAsset
            {
                Kind = kind,
                ContentType = PngContentType,
                Width = bitmap.Width,
                Height = bitmap.Height,
                ByteCount = png.Length,
                Sha256 = Convert.ToHexStringLower(SHA256.HashData(png)),
                UpdatedAtUtc = now,
            },
            Content = png,
        };
    }
}
