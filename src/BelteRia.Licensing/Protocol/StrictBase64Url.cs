using System.Buffers.Text;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// Strict, canonical base64url: the URL-safe alphabet only, no padding, no whitespace, and no non-zero
/// unused bits in the last character.
/// </summary>
/// <remarks>
/// <para>
/// '+' and '/' are refused rather than translated, '=' padding is refused, and a length that is
/// ≡ 1 (mod 4) is refused because it cannot encode a whole number of bytes.
/// </para>
/// <para>
/// The last character's unused bits must be zero, so that one byte string has exactly one accepted
/// spelling.
/// </para>
/// <para>
/// An optional expected length turns a well-formed value of the wrong size into a wrong-length refusal.
/// </para>
/// </remarks>
public static class StrictBase64Url {
    /// <summary>Decodes a canonical base64url string, or reports exactly why it is not one.</summary>
    public static bool TryDecode(
        string text, int? expectedLength, out byte[] bytes, out string error)
    {
        bytes = null;
        error = null;

        // Null and empty are both refused, so a successful decode always yields at least one byte.
        if (string.IsNullOrEmpty(text))
        {
            error = "Base64url value is missing or empty.";
            return false;
        }

        // The alphabet is checked before the length so that a stray '+', '=' or space is reported
        // by position rather than as a bad length.
        for (var index = 0; index < text.Length; index++)
        {
            if (!IsAlphabet(text[index]))
            {
                error = Explain(text[index], index);
                return false;
            }
        }

        var remainder = text.Length % 4;

        // Four characters decode to three bytes, so a length that is ≡ 1 (mod 4) cannot encode a whole
        // number of bytes.
        if (remainder == 1)
        {
            error = $"Base64url value has {text.Length} characters, which cannot encode a whole number of bytes.";
            return false;
        }

        if (!LastCharacterHasNoStrayBits(text, remainder))
        {
            error = "Base64url value has non-zero unused bits in its last character, so it is a non-canonical encoding of the bytes it decodes to.";
            return false;
        }

        // Four full characters give three bytes and a trailing run of two or three gives one or
        // two, so 22 characters (5 quartets plus 2) decode to 15 + 1 = 16 bytes.
        var byteCount = (text.Length / 4) * 3 + (remainder switch { 2 => 1, 3 => 2, _ => 0 });

        // The size is computed from the length alone, so a value of the wrong size is refused
        // before any buffer is allocated or decoded.
        if (expectedLength is { } expected && byteCount != expected)
        {
            error = $"Base64url value decodes to {byteCount} byte(s), but {expected} were expected.";
            return false;
        }

        var decoded = new byte[byteCount];

        try
        {
            if (!Base64Url.TryDecodeFromChars(text, decoded, out var written) || written != byteCount)
            {
                // Every rule above is meant to make this succeed. If it ever doesn't, refuse rather than
                // hand back bytes the caller never got a chance to see.
                error = "Base64url value passed validation but the platform decoder rejected it.";
                return false;
            }
        }
        catch (FormatException exception)
        {
            error = $"Base64url value passed validation but the platform decoder rejected it: {exception.Message}";
            return false;
        }

        // Bytes are assigned only on success, so every failure leaves them null.
        bytes = decoded;
        return true;
    }

    /// <inheritdoc cref="TryDecode(string, int?, out byte[], out string)"/>
    public static bool TryDecode(string text, out byte[] bytes, out string error) =>
        TryDecode(text, null, out bytes, out error);

    /// <summary>
    /// Encodes bytes as canonical base64url: the URL-safe alphabet, no padding, and no whitespace.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> bytes) => Base64Url.EncodeToString(bytes);

    /// <summary>
    /// The alphabet: A–Z, a–z, 0–9, '-' and '_'. Never '+' or '/'.
    /// </summary>
    private static bool IsAlphabet(char character) =>
        character is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_';

    // The last character of a two-character run carries four bits that belong to no byte and must be
    // zero; the last character of a three-character run carries two. Every correct encoder writes zeros
    // there, so anything else is a second spelling of the same bytes.
    private static bool LastCharacterHasNoStrayBits(string text, int remainder)
    {
        // A whole number of quartets encodes whole bytes and leaves no unused bits.
        if (remainder == 0)
        {
            return true;
        }

        // A non-zero remainder means the text is non-empty, so text[^1] always exists here.
        var sextet = SextetOf(text[^1]); // alphabet already verified by the caller

        return remainder switch
        {
            2 => sextet % 16 == 0, // "Ay": 'y' contributes two bits; four stray bits.
            3 => sextet % 4 == 0,  // "Ayz": 'z' contributes four bits; two stray bits.
            _ => true
        };
    }

    // Transcribes the alphabet IsAlphabet accepts. '-' and '_' are 62 and 63 (RFC 4648 §5 Table 2).
    private static int SextetOf(char character) => character switch
    {
        >= 'A' and <= 'Z' => character - 'A',
        >= 'a' and <= 'z' => character - 'a' + 26,
        >= '0' and <= '9' => character - '0' + 52,
        '-' => 62,
        _ => 63
    };

    /// <summary>
    /// '+', '/' and '=' are matched before the whitespace test so that each gets its specific
    /// reason.
    /// </summary>
    private static string Explain(char character, int index) => character switch
    {
        '+' or '/' => $"Base64url value has the standard base64 character '{character}' at position {index}; " +
                      "the contract requires the URL-safe alphabet ('-' and '_').",
        '=' => $"Base64url value has padding at position {index}; the contract requires unpadded base64url.",
        _ when char.IsWhiteSpace(character) => $"Base64url value has whitespace at position {index}.",
        _ => $"Base64url value has an invalid character at position {index}."
    };
}
