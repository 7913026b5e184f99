/*
 * Scales an image uniformly to fit inside a print area without cropping, then centres it,
 * returning offsets and size.
 */
namespace BelteRia.Domain.Printing;

public static class PageFit
{
    public static PagePlacement Fit(
        int imageWidth,
        int imageHeight,
        int areaWidth,
        int areaHeight)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(imageWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(imageHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(areaWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(areaHeight);

        // The smaller ratio wins so both sides fit: a 400×200 image in a 100×100 area gives
        // min(0.25, 0.5) = 0.25, so 100×50 at offsets (0, 25).
        var scale = Math.Min(
            (double)areaWidth / imageWidth,
            (double)areaHeight / imageHeight);
        // Flooring keeps each side within the area; the minimum of 1 keeps extreme aspect ratios
        // from collapsing to zero.
        var width = Math.Max(1, (int)Math.Floor(imageWidth * scale));
        var height = Math.Max(1, (int)Math.Floor(imageHeight * scale));
        return new(
            (areaWidth - width) / 2,
            (areaHeight - height) / 2,
            width,
            height);
    }
}
