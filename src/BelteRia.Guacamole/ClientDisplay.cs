/*
 * Describes a client display: its size, DPI, timezone and accepted media mimetypes, defaulting to
 * 96 DPI, PNG and JPEG images, and no audio or video.
 */
namespace BelteRia.Guacamole;

public sealed record ClientDisplay
{
    public const int MinDimension = 200;
    public const int MaxDimension = 8192;

    public required int Width { get; init; }
    public required int Height { get; init; }
    public int Dpi { get; init; } = 96;
    public string? Timezone { get; init; }
    public IReadOnlyList<string> ImageMimetypes { get; init; } = ["image/png", "image/jpeg"];
    public IReadOnlyList<string> AudioMimetypes { get; init; } = [];
    public IReadOnlyList<string> VideoMimetypes { get; init; } = [];

    /// <summary>
    /// Example: a 100 by 10000 display at 20 DPI becomes 200 by 8192 at 32 DPI, and the original
    /// record is left unchanged.
    /// </summary>
    public ClientDisplay Clamped() => this with
    {
        Width = Math.Clamp(Width, MinDimension, MaxDimension),
        Height = Math.Clamp(Height, MinDimension, MaxDimension),
        Dpi = Math.Clamp(Dpi, 32, 480)
    };
}
