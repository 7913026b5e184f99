namespace BelteRia.Licensing.Cbor;

/// <summary>
/// One decoded item of canonical CBOR: only the kinds <see cref="CanonicalCbor"/> accepts. Immutable.
/// </summary>
public abstract record CborValue
{
    private CborValue()
    {
    }

    /// <summary>A map with text keys, in the order they were read.</summary>
    public sealed record Map(IReadOnlyList<KeyValuePair<string, CborValue>> Entries) : CborValue
    {
        /// <summary>The value under <paramref name="key"/> (ordinal match), or null when absent.</summary>
        public CborValue? Find(string key)
        {
            foreach (var entry in Entries)
            {
                if (string.Equals(entry.Key, key, StringComparison.Ordinal))
                {
                    return entry.Value;
                }
            }

            return null;
        }
    }

    /// <summary>A definite-length array.</summary>
    public sealed record Array(IReadOnlyList<CborValue> Items) : CborValue;

    /// <summary>A text string.</summary>
    public sealed record Text(string Value) : CborValue;

    /// <summary>A byte string.</summary>
    public sealed record Bytes(ReadOnlyMemory<byte> Value) : CborValue;

    /// <summary>A non-negative integer.</summary>
    public sealed record Integer(ulong Value) : CborValue;

    /// <summary>A boolean.</summary>
    public sealed record Boolean(bool Value) : CborValue;
}
