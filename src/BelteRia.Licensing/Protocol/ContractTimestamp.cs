using System.Globalization;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// The one timestamp format the contract uses: UTC,
/// <c>yyyy-MM-dd'T'HH:mm:ss'Z'</c>, exactly, with no fractional seconds and no
/// offset. Anything else is rejected rather than guessed at.
/// </summary>
public static class ContractTimestamp
{
    public const string Format = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    public static bool TryParse(string? text, out DateTimeOffset instant, out string? error)
    {
        instant = default;

        if (string.IsNullOrEmpty(text))
        {
            error = "Timestamp is missing or empty.";
            return false;
        }

        // The exact format refuses offsets and fractions; with these styles the parsed value
        // always has a zero offset.
        if (!DateTimeOffset.TryParseExact(
                text,
                Format,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out instant))
        {
            error = $"Timestamp \"{text}\" is not in the contract format {Format} " +
                    $"(UTC, no fractional seconds, no offset).";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>The canonical text for an instant.</summary>
    public static string ToContractString(DateTimeOffset instant) =>
        instant.ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture);
}
