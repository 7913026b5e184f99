using System.Formats.Cbor;
using BelteRia.Licensing.Protocol;

namespace BelteRia.Licensing.Cbor;

/// <summary>
/// Decodes canonical CBOR as the license format uses it.
/// </summary>
/// <remarks>
/// <para>
/// Canonical means one byte string per value. The reader runs in
/// <see cref="System.Formats.Cbor.CborConformanceMode.Canonical"/>, and on top of that only maps, arrays,
/// text strings, byte strings, non-negative integers and booleans are accepted. Map keys must be text
/// strings, containers must have definite lengths, and nesting is bounded by <see cref="MaxDepth"/>.
/// </para>
/// <para>
/// Negative integers, floating-point values, tags, null, simple values and indefinite-length strings are
/// all refused with a message naming what was found.
/// </para>
/// </remarks>
public static class CanonicalCbor
{
    /// <summary>
    /// Deepest nesting level accepted, so that an adversarial payload cannot drive unbounded recursion.
    /// </summary>
    public const int MaxDepth = 16;

    /// <summary>
    /// Decodes <paramref name="payload"/>, failing unless it is one canonical CBOR item that fills the
    /// whole slice.
    /// </summary>
    public static bool TryDecode(ReadOnlyMemory<byte> payload, out CborValue? value, out string? error)
    {
        value = null;
        error = null;

        if (payload.IsEmpty)
        {
            error = "CBOR payload is empty.";
            return false;
        }

        try
        {
            var reader = new CborReader(payload, CborConformanceMode.Canonical, allowMultipleRootLevelValues: false);
            value = ReadValue(reader, 0);

            // ReadValue consumes exactly one item, so any bytes after it would otherwise go
            // unnoticed; they are checked here and refused.
            if (reader.BytesRemaining != 0)
            {
                value = null;
                error = $"CBOR payload has {reader.BytesRemaining} trailing byte(s) after the root value.";
                return false;
            }

            return true;
        }
        catch (CborContentException exception)
        {
            // Value is cleared on every failure path so that a caller never sees a partially built
            // tree alongside an error.
            value = null;
            error = $"CBOR payload is not canonical or not well-formed: {exception.Message}";
            return false;
        }
        catch (CborRejectedException exception)
        {
            value = null;
            error = exception.Message;
            return false;
        }
    }

    private static CborValue ReadValue(CborReader reader, int depth)
    {
        // The root is read at depth 0 and each container adds one, so items at depth 16 are
        // accepted and anything one level deeper is refused before it is read.
        if (depth > MaxDepth)
        {
            throw new CborRejectedException($"CBOR payload nests deeper than the accepted limit of {MaxDepth}.");
        }

        return reader.PeekState() switch
        {
            CborReaderState.StartMap => ReadMap(reader, depth),
            CborReaderState.StartArray => ReadArray(reader, depth),
            CborReaderState.TextString => new CborValue.Text(reader.ReadTextString()),
            CborReaderState.ByteString => new CborValue.Bytes(reader.ReadByteString()),
            CborReaderState.UnsignedInteger => new CborValue.Integer(reader.ReadUInt64()),
            CborReaderState.Boolean => new CborValue.Boolean(reader.ReadBoolean()),
            CborReaderState state => throw new CborRejectedException(Explain(state))
        };
    }

    private static CborValue ReadMap(CborReader reader, int depth)
    {
        // A null count means an indefinite-length map, which is refused before anything is
        // allocated.
        var count = reader.ReadStartMap() ?? throw new CborRejectedException(
            "CBOR map has indefinite length, which the contract forbids.");

        var entries = new List<KeyValuePair<string, CborValue>>(count);

        for (var index = 0; index < count; index++)
        {
            // The key type is checked before it is read so that a non-text key gets a reason
            // instead of a reader exception. Key order and duplicate keys are left to the reader's
            // Canonical mode.
            if (reader.PeekState() != CborReaderState.TextString)
            {
                throw new CborRejectedException(
                    $"CBOR map key is not a text string, which the contract requires. {Explain(reader.PeekState())}");
            }

            var key = reader.ReadTextString();
            // The key is read first and its value second, and nested values are read one level
            // deeper so that the depth limit also covers maps.
            entries.Add(new KeyValuePair<string, CborValue>(key, ReadValue(reader, depth + 1)));
        }

        // The loop has consumed exactly count entries, so the end-of-map read also confirms that
        // the declared length matched.
        reader.ReadEndMap();
        return new CborValue.Map(entries);
    }

    private static CborValue ReadArray(CborReader reader, int depth)
    {
        var count = reader.ReadStartArray() ?? throw new CborRejectedException(
            "CBOR array has indefinite length, which the contract forbids.");

        var items = new List<CborValue>(count);

        for (var index = 0; index < count; index++)
        {
            items.Add(ReadValue(reader, depth + 1));
        }

        reader.ReadEndArray();
        return new CborValue.Array(items);
    }

    private static string Explain(CborReaderState state) => state switch
    {
        CborReaderState.NegativeInteger =>
            "CBOR payload contains a negative integer; the contract admits only non-negative integers.",
        CborReaderState.HalfPrecisionFloat or CborReaderState.SinglePrecisionFloat or CborReaderState.DoublePrecisionFloat =>
            "CBOR payload contains a floating-point value, which the contract forbids.",
        CborReaderState.Tag => "CBOR payload contains a tag, which the contract forbids.",
        CborReaderState.Null =>
            "CBOR payload contains null; an absent field must be omitted, not sent as null.",
        CborReaderState.SimpleValue => "CBOR payload contains a simple value, which the contract forbids.",
        CborReaderState.StartIndefiniteLengthByteString or CborReaderState.StartIndefiniteLengthTextString =>
            "CBOR payload contains an indefinite-length string, which the contract forbids.",
        CborReaderState.Finished => "CBOR payload ended where a value was expected.",
        var other => $"CBOR payload contains an unsupported item ({other})."
    };
}

/// <summary>Thrown, and caught only inside the decoder, to carry a name for what was refused.</summary>
internal sealed class CborRejectedException : Exception
{
    public CborRejectedException(string message) : base(message)
    {
    }
}

/// <summary>
/// Typed, named access to the fields of a decoded license record — the other half of
/// <see cref="CanonicalCbor"/>, which decodes bytes but says nothing about what a <i>license</i> must
/// contain.
/// </summary>
/// <remarks>
/// Records only the first failure, and keeps answering "absent" afterwards, so that a document with
/// several missing fields fails once, on the first field read, rather than cascading.
/// </remarks>
internal sealed class CborFieldReader
{
    private readonly CborValue.Map map;
    private readonly string documentKind;

    public CborFieldReader(CborValue.Map map, string documentKind)
    {
        this.map = map;
        this.documentKind = documentKind;
    }

    public bool Failed => Error is not null;

    public string? Error { get; private set; }

    /// <summary>
    /// An absent or mistyped field yields an empty string as a placeholder, so callers must check
    /// Failed before trusting any value.
    /// </summary>
    public string Text(string field) => Take<CborValue.Text>(field, "a text string")?.Value ?? string.Empty;

    /// <summary>
    /// Absence is allowed, but a field that is present with the wrong type still fails through
    /// Text.
    /// </summary>
    public string? OptionalText(string field) => map.Find(field) is null ? null : Text(field);

    /// <summary>
    /// A missing or mistyped field yields 0, which cannot be told apart from a real 0 without
    /// checking Failed.
    /// </summary>
    public ulong Integer(string field) => Take<CborValue.Integer>(field, "a non-negative integer")?.Value ?? 0UL;

    public ulong? OptionalInteger(string field) => map.Find(field) is null ? null : Integer(field);

    public bool Boolean(string field) => Take<CborValue.Boolean>(field, "a boolean")?.Value ?? false;

    /// <summary>A byte string that must be exactly <paramref name="expectedLength"/> bytes long.</summary>
    public ReadOnlyMemory<byte> Bytes(string field, int expectedLength)
    {
        var value = Take<CborValue.Bytes>(field, $"a byte string of {expectedLength} byte(s)");

        if (value is null)
        {
            return ReadOnlyMemory<byte>.Empty;
        }

        // A byte string of the wrong length is recorded as a failure and returned as empty, never
        // truncated or padded.
        if (value.Value.Length != expectedLength)
        {
            Fail($"{documentKind} field \"{field}\" has {value.Value.Length} byte(s), but {expectedLength} were expected.");
            return ReadOnlyMemory<byte>.Empty;
        }

        return value.Value;
    }

    public DateTimeOffset Timestamp(string field)
    {
        var text = Take<CborValue.Text>(field, "a timestamp text string");

        if (text is null)
        {
            // A default timestamp is only a placeholder. Failed is already set whenever it is
            // returned.
            return default;
        }

        if (!ContractTimestamp.TryParse(text.Value, out var parsed, out var reason))
        {
            Fail($"{documentKind} field \"{field}\" is invalid: {reason}");
            return default;
        }

        return parsed;
    }

    public IReadOnlyList<CborValue> Array(string field) =>
        Take<CborValue.Array>(field, "an array")?.Items ?? [];

    public CborValue.Map Map(string field) =>
        Take<CborValue.Map>(field, "a map") ?? new CborValue.Map([]);

    /// <summary>
    /// An absent optional map reads as an empty map, so callers can look up fields in it without a
    /// null check.
    /// </summary>
    public CborValue.Map OptionalMap(string field) =>
        map.Find(field) is null ? new CborValue.Map([]) : Map(field);

    public void Fail(string message)
    {
        // Only the first message is kept, so a later failure cannot hide the reason the document
        // was first refused.
        Error ??= message;
    }

    private T? Take<T>(string field, string expected) where T : CborValue
    {
        // Once a read has failed, every later read reports "absent" without adding another error,
        // so the caller gets exactly one reason.
        if (Failed)
        {
            return null;
        }

        var value = map.Find(field);

        if (value is null)
        {
            // The message names the document kind and the field, so that the first missing field
            // is identified exactly.
            Fail(documentKind + " is missing required field \"" + field + "\".");
            return null;
        }

        if (value is not T typed)
        {
            Fail($"{documentKind} field \"{field}\" is not {expected}.");
            return null;
        }

        return typed;
    }
}
