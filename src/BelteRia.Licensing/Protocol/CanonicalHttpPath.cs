/*
 * Checks an HTTP path against the contract's rules and returns its canonical form, or null with a
 * reason. The empty, leading-slash, '//', '?' and '#' checks run on the raw text. Percent-escapes
 * are then rewritten with uppercase hex, and the dot-segment check runs on that rewritten text.
 */
using System.Text;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// Path canonicalization from the contract.
/// <para>
/// The path must begin with a single <c>/</c> and carry no query, no fragment
/// and no <c>.</c> or <c>..</c> segment; the hex digits of percent-escapes are
/// uppercased.
/// </para>
/// </summary>
public static class CanonicalHttpPath
{
    public static bool TryNormalize(string? path, out string? canonical, out string? error)
    {
        canonical = null;

        if (string.IsNullOrEmpty(path))
        {
            error = "Path is missing or empty.";
            return false;
        }

        if (path[0] != '/')
        {
            error = "Path does not start with '/'.";
            return false;
        }

        // A lone "/" passes because the length guard stops the index read, while "//host/x" is
        // refused.
        if (path.Length > 1 && path[1] == '/')
        {
            error = "Path starts with '//', which can be read as an embedded host.";
            return false;
        }

        if (path.Contains('?', StringComparison.Ordinal))
        {
            error = "Path contains '?'; split the query out before canonicalizing.";
            return false;
        }

        if (path.Contains('#', StringComparison.Ordinal))
        {
            error = "Path contains '#'; a fragment is never sent to the server.";
            return false;
        }

        // Uppercase the hex of percent-escapes without decoding anything.
        var builder = new StringBuilder(path.Length);

        for (int index = 0; index < path.Length; index++)
        {
            char character = path[index];

            if (character != '%')
            {
                builder.Append(character);
                continue;
            }

            // An escape needs two hex digits after '%'. In "/a%4" the '%' is at index 2, and 2 + 2
            // equals the length 4, so the path is refused before anything past the end is read.
            if (index + 2 >= path.Length
                || !Uri.IsHexDigit(path[index + 1])
                || !Uri.IsHexDigit(path[index + 2]))
            {
                error = $"Path has a malformed percent-escape at position {index}.";
                return false;
            }

            builder.Append('%')
                   .Append(char.ToUpperInvariant(path[index + 1]))
                   .Append(char.ToUpperInvariant(path[index + 2]));
            // This skips the two digits just copied, so "/a%2f" becomes "/a%2F" and the next
            // character is not read as part of the escape.
            index += 2;
        }

        canonical = builder.ToString();

        // Reject dot segments.
        foreach (string segment in canonical.Split('/'))
        {
            if (segment == "." || segment == "..")
            {
                error = $"Path contains a \"{segment}\" segment, which the contract forbids.";
                canonical = null;
                return false;
            }
        }

        error = null;
        return true;
    }
}
