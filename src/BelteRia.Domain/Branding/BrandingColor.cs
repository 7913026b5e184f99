namespace BelteRia.Domain.Branding;

/// <summary>
/// A portal colour, always <c>#RRGGBB</c>: the value is written into a stylesheet, so nothing
/// else (names, <c>rgb()</c>, shorthand) is ever accepted.
/// </summary>
public readonly record struct BrandingColor
{
    private BrandingColor(string value) => Value = value;

    /// <summary><c>#</c> and six upper-case hexadecimal digits.</summary>
    public string Value { get; }

    public static bool TryParse(string? text, out BrandingColor color)
    {
        var candidate = text?.Trim();
        if (candidate is { Length: 7 } && candidate[0] == '#' && candidate.Skip(1).All(char.IsAsciiHexDigit))
        {
            color = new BrandingColor(candidate.ToUpperInvariant());
            return true;
        }

        color = default;
        return false;
    }

    public override string ToString() => Value;
}
