/*
 * Builds a canonical query string by percent-encoding each name and value from its UTF-8 bytes.
 * Pairs are sorted by encoded name, then by encoded value, and joined as name=value with '&'. An
 * empty sequence yields an empty string.
 */
using System.Globalization;
using System.Text;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// Query-string canonicalization from the contract: sort names by ordinal
/// comparison, percent-encode the UTF-8, unreserved characters left alone.
/// </summary>
public static class CanonicalQuery
{
    public static string Build(IEnumerable<KeyValuePair<string, string>> parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        // Sorting happens after encoding, so the order compares encoded text. Duplicate names are
        // kept and ordered by value, which turns b=2, a=2, a=1 into "a=1&a=2&b=2".
        var pairs = parameters
            .Select(pair => (Name: Encode(pair.Key), Value: Encode(pair.Value)))
            .OrderBy(pair => pair.Name, StringComparer.Ordinal)
            .ThenBy(pair => pair.Value, StringComparer.Ordinal)
            .ToArray();

        return string.Join('&', pairs.Select(pair => $"{pair.Name}={pair.Value}"));
    }

    private static string Encode(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        var builder = new StringBuilder(bytes.Length);

        foreach (byte b in bytes)
        {
            // Encoding works per byte, so a space becomes %20 and "é" becomes %C3%A9, because
            // every byte of a multi-byte character is above 0x7F.
            if (IsUnreserved(b))
                builder.Append((char)b);
            else
                builder.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }

    private static bool IsUnreserved(byte b) =>
        b is (>= (byte)'A' and <= (byte)'Z')
          or (>= (byte)'a' and <= (byte)'z')
          or (>= (byte)'0' and <= (byte)'9')
          or (byte)'-' or (byte)'_' or (byte)'.' or (byte)'~';
}
