/*
 * Encodes and parses Guacamole protocol instructions. Each element is its length in Unicode code
 * points, a dot and its text; elements are joined by commas and a semicolon ends the instruction.
 * Encode and AppendElement build that form, and Parse splits a body back into elements through
 * TakeCodePoints. TakeCodePoints counts code points the same way CountCodePoints does, so
 * surrogate pairs stay together. Malformed text raises GuacamoleProtocolException.
 */
using System.Globalization;
using System.Text;

namespace BelteRia.Guacamole;

public sealed record GuacamoleInstruction
{
    public GuacamoleInstruction(string opcode, params string[] arguments)
    {
        ArgumentNullException.ThrowIfNull(opcode);
        ArgumentNullException.ThrowIfNull(arguments);
        // Rejecting an empty opcode keeps ordinary instructions apart from the internal form that
        // EncodeInternalData writes with an empty opcode.
        if (opcode.Length == 0)
        {
            throw new ArgumentException("Opcode cannot be empty.", nameof(opcode));
        }
        if (Array.Exists(arguments, argument => argument is null))
        {
            throw new ArgumentException("A null argument cannot be represented.", nameof(arguments));
        }
        Opcode = opcode;
        Arguments = arguments;
    }

    public string Opcode { get; }
    public IReadOnlyList<string> Arguments { get; }

    /// <summary>
    /// Example: opcode "size" with arguments "1024" and "768" encodes as 4.size,4.1024,3.768; and
    /// Parse of that text without the semicolon returns the same elements.
    /// </summary>
    public string Encode()
    {
        var builder = new StringBuilder();
        AppendElement(builder, Opcode);
        foreach (var argument in Arguments)
        {
            _ = builder.Append(',');
            AppendElement(builder, argument);
        }
        return builder.Append(';').ToString();
    }

    // An empty opcode ("0.") marks an internal instruction carrying the value as its only argument.
    public static string EncodeInternalData(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Example: "abc" becomes 0.,3.abc; which Parse rejects because its first element is empty.
        return string.Create(CultureInfo.InvariantCulture,
            $"0.,{CountCodePoints(value)}.{value};");
    }

    // Length is counted in Unicode code points, not UTF-16 chars.
    public static int CountCodePoints(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return CountCodePoints(text.AsSpan());
    }

    public static int CountCodePoints(ReadOnlySpan<char> text)
    {
        var count = 0;
        for (var i = 0; i < text.Length; i++)
        {
            count++;
            // A high surrogate directly followed by a low surrogate counts once, while an unpaired
            // surrogate counts on its own, so a letter followed by an emoji is three chars but two
            // code points.
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                i++;
            }
        }
        return count;
    }

    // Returns the element and how many chars it spans.
    internal static (string Element, int Length) TakeCodePoints(string text, int start, int codePoints)
    {
        var position = start;
        for (var taken = 0; taken < codePoints; taken++)
        {
            if (position >= text.Length)
            {
                throw new GuacamoleProtocolException($"Element declares {codePoints} characters but the instruction ends first.");
            }
            // A surrogate pair advances two chars for one code point, keeping the char position in
            // step with the declared length.
            position += char.IsHighSurrogate(text[position]) && position + 1 < text.Length && char.IsLowSurrogate(text[position + 1])
                ? 2
                : 1;
        }
        // The char length lets Parse move its index past the element without counting it again.
        return (text[start..position], position - start);
    }

    // body is one whole instruction without its terminating ";".
    public static GuacamoleInstruction Parse(string body)
    {
        ArgumentNullException.ThrowIfNull(body);
        var elements = new List<string>();
        var index = 0;
        while (index < body.Length)
        {
            // A dot inside an element's text is never taken as a separator, because the declared
            // length is consumed before the next search starts.
            var dot = body.IndexOf('.', index);
            if (dot < 0)
            {
                throw new GuacamoleProtocolException("Element is missing the dot separating length from value.");
            }
            var lengthText = body[index..dot];
            // NumberStyles.None accepts digits only, so an empty, signed, spaced or overflowing
            // length is rejected.
            if (!int.TryParse(lengthText, NumberStyles.None, CultureInfo.InvariantCulture, out var codePoints))
            {
                throw new GuacamoleProtocolException($"Invalid element length: \"{lengthText}\".");
            }
            var (element, consumed) = TakeCodePoints(body, dot + 1, codePoints);
            elements.Add(element);
            index = dot + 1 + consumed;
            // Example: "4.size,1.0" reads "size", finds the comma at position 6, then reads "0"
            // and ends exactly at the body's end.
            if (index < body.Length)
            {
                if (body[index] != ',')
                {
                    throw new GuacamoleProtocolException($"Expected a comma or the end of the instruction at position {index}.");
                }
                ++index;
                if (index >= body.Length)
                {
                    throw new GuacamoleProtocolException("Instruction ends with a comma.");
                }
            }
        }
        if (elements.Count == 0)
        {
            throw new GuacamoleProtocolException("Empty instruction.");
        }
        // An internal instruction ("0.,…") has no opcode to build an instruction from.
        if (elements[0].Length == 0)
        {
            throw new GuacamoleProtocolException("Instruction has an empty opcode.");
        }
        return new GuacamoleInstruction(elements[0], [.. elements.Skip(1)]);
    }

    /// <summary>
    /// Shows the arguments unencoded, for example size(1024, 768), so this text is not the wire
    /// format.
    /// </summary>
    public override string ToString() => Arguments.Count == 0
        ? Opcode
        : $"{Opcode}({string.Join(", ", Arguments)})";

    // An empty element is legal ("0."), so writing length+'.'+value unconditionally is safe.
    internal static void AppendElement(StringBuilder target, string element) => target
        .Append(CountCodePoints(element).ToString(CultureInfo.InvariantCulture))
        .Append('.')
        .Append(element);
}

/// <summary>
/// Thrown by Parse and TakeCodePoints when text breaks the element format.
/// </summary>
public sealed class GuacamoleProtocolException : Exception
{
    public GuacamoleProtocolException()
    {
    }

    public GuacamoleProtocolException(string message) : base(message)
    {
    }

    public GuacamoleProtocolException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
