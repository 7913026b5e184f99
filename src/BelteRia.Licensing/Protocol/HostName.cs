namespace BelteRia.Licensing.Protocol;

/// <summary>
/// Normalization of the activation host name.
/// <para>
/// Trim is the only transform applied here; the result is rejected when empty
/// or longer than <see cref="MaxLength"/> characters.
/// </para>
/// </summary>
public static class HostName
{
    /// <summary>Maximum length in characters, from the contract field table.</summary>
    public const int MaxLength = 255;

    /// <summary>
    /// The trimmed, length-checked form of <paramref name="raw"/>, or null for
    /// an empty name or one over <see cref="MaxLength"/> characters.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        // Whitespace-only input counts as empty, and the length limit applies after trimming, so
        // padded names up to 255 characters pass.
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        string trimmed = raw.Trim();

        return trimmed.Length <= MaxLength ? trimmed : null;
    }
}
