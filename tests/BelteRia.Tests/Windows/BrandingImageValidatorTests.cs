/*
 * Checks that the branding validator turns PNG and JPEG input into PNG output with a matching
 * asset description. It also checks that empty, non-image, unsupported or oversized content throws
 * BrandingImageException. Test images are small solid-colour bitmaps encoded with SkiaSharp.
 */
using System.Security.Cryptography;
using System.Text;
using BelteRia.Domain.Branding;
using BelteRia.Windows.Imaging;
using SkiaSharp;

namespace BelteRia.Tests.Windows;

public sealed class BrandingImageValidatorTests
{
    /// <summary>
    /// A fixed timestamp lets the expected asset compare equal, including UpdatedAtUtc.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    private static byte[] Image(SKEncodedImageFormat format, int width = 40, int height = 30)
    {
        using var bitmap = new SKBitmap(width, height);
        // Fills the bitmap with one colour and encodes it at quality 90; the default 40 by 30 size
        // reappears as the expected Width and Height.
        bitmap.Erase(new SKColor(0x20, 0x60, 0xC0));
        using SKData data = bitmap.Encode(format, 90);
        return data.ToArray();
    }

    [Theory]
    [InlineData(SKEncodedImageFormat.Png, BrandingAssetKind.Logo)]
    [InlineData(SKEncodedImageFormat.Jpeg, BrandingAssetKind.Background)]
    public void Validate_re_encodes_png_and_jpeg_to_png_and_describes_the_output(SKEncodedImageFormat format, BrandingAssetKind kind)
    {
        byte[] input = Image(format);

        ValidatedBrandingImage validated = BrandingImageValidator.Validate(kind, input, Now);

        using SKCodec codec = SKCodec.Create(new MemoryStream(validated.Content));
        // The codec reads the format from the output bytes themselves, so a JPEG input must come
        // back re-encoded.
        Assert.Equal(SKEncodedImageFormat.Png, codec.EncodedFormat);
        Assert.Equal(new BrandingAsset
        {
            Kind = kind,
            ContentType = "image/png",
            Width = 40,
            Height = 30,
            ByteCount = validated.Content.Length,
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(validated.Content)),
            UpdatedAtUtc = Now,
        }, validated.Asset);
    }

    [Theory]
    [InlineData("empty")]
    [InlineData("svg")]
    [InlineData("webp")]
    [InlineData("garbage")]
    [InlineData("oversize")]
    public void Validate_refuses_what_is_not_a_png_or_jpeg_within_4_MB(string input)
    {
        // The oversize case appends MaxBytes zero bytes to a valid PNG, so its length passes the
        // limit while its header still reads as a real image.
        byte[] content = input switch
        {
            "empty" => [],
            "svg" => Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\"><script>alert(1)</script></svg>"),
            "webp" => Image(SKEncodedImageFormat.Webp),
            "garbage" => RandomNumberGenerator.GetBytes(512),
            _ => [.. Image(SKEncodedImageFormat.Png), .. new byte[BrandingImageValidator.MaxBytes]],
        };

        Assert.Throws<BrandingImageException>(() => BrandingImageValidator.Validate(BrandingAssetKind.Favicon, content, Now));
    }
}
