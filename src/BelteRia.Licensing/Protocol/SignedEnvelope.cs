using System.Text.Json;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// The <c>application/qualavo.signed+json</c> envelope (contract §6).
/// </summary>
/// <remarks>
/// The thing a receiver reads out of should be the <em>payload</em>, because that is what the signature covers and what a compromised transport cannot change; <see cref="PayloadBase64Url"/>
/// is there for the one caller that must hand the document to something expecting the bytes as a string. Acting on the payload of an envelope whose signature has not been checked would
/// make this one line of difference to the whole point of §6.
/// </remarks>
public sealed class SignedEnvelope
{
    /// <summary>The only algorithm this contract admits. The signing input already names it (<c>QualavoLicenseProtocol/v1/ed25519</c>), so a different value here means the document was verified under one algorithm name and interpreted under another.</summary>
    public const string Ed25519Algorithm = "ed25519";

    /// <summary>
    /// Private so that an envelope can only come from TryParse, which means every instance has
    /// already passed the shape checks.
    /// </summary>
    private SignedEnvelope(ReadOnlyMemory<byte> payload, string payloadBase64Url, string keyId, ReadOnlyMemory<byte> signature)
    {
        Payload = payload;
        PayloadBase64Url = payloadBase64Url;
        KeyId = keyId;
        Signature = signature;
    }

    /// <summary>The signed document's bytes, decoded from <c>payload</c>.</summary>
    public ReadOnlyMemory<byte> Payload { get; }

    /// <summary>The payload exactly as it was transmitted — the signature is over these bytes, so they are the unambiguous input to anything that re-reads the document later.</summary>
    public string PayloadBase64Url { get; }

    /// <summary>The signing key id. Selects a key, never a limit.</summary>
    public string KeyId { get; }

    /// <summary>The raw 64-byte Ed25519 signature.</summary>
    public ReadOnlyMemory<byte> Signature { get; }

    /// <summary>
    /// Reads an envelope, without authenticating it.
    /// </summary>
    /// <remarks>
    /// Success here means only that the <em>shape</em> is right — the members it needs, the algorithm this contract speaks and byte strings that decode under the strict
    /// alphabet — and, the one thing shape does imply, that there is a signature to check the document against. It has not seen a single byte the signature covers, so
    /// a caller that reads <see cref="Payload"/> without calling <see cref="IsSignedBy"/> has done nothing about §6.
    /// </remarks>
    /// <param name="utf8Json">The response body.</param>
    /// <param name="envelope">The envelope, on success.</param>
    /// <param name="error">A reason, on failure.</param>
    public static bool TryParse(ReadOnlyMemory<byte> utf8Json, out SignedEnvelope? envelope, out string? error)
    {
        envelope = null;
        // An empty body is rejected with its own message before the reader runs, so the error
        // reads as more than generic malformed JSON.
        if (utf8Json.IsEmpty)
        {
            error = "Envelope body is empty.";
            return false;
        }

        // Captured during the read and checked after it: the reader is a ref struct, so it cannot be consulted from a local
        // function between reads, and a stray key can only be seen once all of them have been.
        string? payloadBase64 = null;
        string? keyId = null;
        string? alg = null;
        string? signatureBase64 = null;

        try
        {
            // MaxDepth 4 bounds nesting inside skipped unknown members. Deeper input throws a
            // JsonException, which the catch below turns into a false result.
            var reader = new Utf8JsonReader(
                utf8Json.Span,
                new JsonReaderOptions { MaxDepth = 4, CommentHandling = JsonCommentHandling.Disallow, AllowTrailingCommas = false });

            // The top level must be an object. An array or a bare value is rejected before any
            // member is read.
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                error = "Envelope body is not a JSON object.";
                return false;
            }

            // A duplicate name is refused rather than resolved in whichever direction this parser happens to walk: an envelope
            // that named "alg" twice could say "ed25519" to one reader and something else to another.
            var names = new HashSet<string>(StringComparer.Ordinal);

            // The loop stops at the closing brace or when input runs out. The check after the loop
            // tells those two cases apart.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    error = "Envelope body is malformed JSON.";
                    return false;
                }

                // A property name token always has a string value, so the null-forgiving operator
                // holds.
                var name = reader.GetString()!;
                // Unknown names take part in the duplicate check too, so repeating any member
                // fails, not just the four that are read.
                if (!names.Add(name))
                {
                    error = $"Envelope has a duplicate \"{name}\" member, which invalidates the document.";
                    return false;
                }

                // Moves onto the value token, so TryTakeString and Skip both start at the value
                // and not at the name.
                if (!reader.Read())
                {
                    error = $"Envelope member \"{name}\" has no value.";
                    return false;
                }

                switch (name)
                {
                    case "payload":
                        if (!TryTakeString(ref reader, name, out payloadBase64, out error)) return false;
                        break;
                    case "key_id":
                        if (!TryTakeString(ref reader, name, out keyId, out error)) return false;
                        break;
                    case "alg":
                        if (!TryTakeString(ref reader, name, out alg, out error)) return false;
                        break;
                    case "signature":
                        if (!TryTakeString(ref reader, name, out signatureBase64, out error)) return false;
                        break;
                    default:
                        // Skip steps over the whole value, including any nested object or array,
                        // so that unknown members are tolerated without being read.
                        reader.Skip();
                        break;
                }
            }

            // Reaching here on anything but the end of the object means the input stopped before
            // the closing brace.
            if (reader.TokenType != JsonTokenType.EndObject)
            {
                error = "Envelope body ended before the closing brace.";
                return false;
            }

            // And nothing after it: a body that is a valid envelope and then more has been assembled from two sources, and its
            // "tail" would be unsigned either way.
            if (reader.Read())
            {
                error = "Envelope body has content after the JSON object.";
                return false;
            }
        }
        catch (JsonException ex)
        {
            // Malformed JSON, including input nested too deep, becomes a failure result instead of
            // an exception, because this is a Try method.
            error = $"Envelope body is malformed JSON: {ex.Message}";
            return false;
        }

        // A missing alg gets its own message, separate from a wrong one, so the two can be told
        // apart.
        if (alg is null)
        {
            error = "Envelope is missing \"alg\".";
            return false;
        }
        // The comparison is ordinal and case-sensitive, so "Ed25519" is refused.
        if (!string.Equals(alg, Ed25519Algorithm, StringComparison.Ordinal))
        {
            error = $"Envelope declares alg \"{alg}\"; this contract only admits \"{Ed25519Algorithm}\".";
            return false;
        }
        // An empty key_id is treated the same as a missing one, since it cannot select a key.
        if (string.IsNullOrEmpty(keyId))
        {
            error = "Envelope is missing \"key_id\".";
            return false;
        }

        // A missing payload reaches this check as null, and whether it passes is decided by
        // TryDecode.
        if (!StrictBase64Url.TryDecode(payloadBase64, out var payload, out var why))
        {
            error = $"Envelope \"payload\" is invalid: {why}";
            return false;
        }
        // The decoded signature must be exactly 64 bytes, the length of a raw Ed25519 signature.
        if (!StrictBase64Url.TryDecode(signatureBase64, 64, out var signature, out why))
        {
            error = $"Envelope \"signature\" is invalid: {why}";
            return false;
        }

        // The transmitted payload string is kept alongside the decoded bytes, so it can be handed
        // on without re-encoding.
        envelope = new SignedEnvelope(payload, payloadBase64!, keyId, signature);
        error = null;
        return true;
    }

    /// <summary>
    /// Checks this envelope's signature against a candidate public key, under the licensing domain's input (contract §6.1).
    /// </summary>
    /// <remarks>
    /// <para>Which key actually signed this, and whether that key is trusted at all, are the caller's question: a receiver that already holds this document under a different key — to
    /// compare rather than to replace — asks about <em>that</em> key the same way about one it is about to adopt, or can manage two key versions in one process without either of them
    /// colliding in a static. It works over exactly the bytes §6.1 names, because a caller that handed it anything else would be asking whether some other document was signed.</para>
    /// </remarks>
    public bool IsSignedBy(ReadOnlySpan<byte> publicKey)
    {
        // Verifies over the decoded payload and signature with the key the caller supplies; the
        // envelope's key_id plays no part in the result.
        return Ed25519Verification.Verify(Payload.Span, Signature.Span, publicKey);
    }

    private static bool TryTakeString(ref Utf8JsonReader reader, string name, out string? destination, out string? error)
    {
        // A member of the wrong type, such as a number or null, fails here instead of being
        // converted to a string.
        if (reader.TokenType != JsonTokenType.String)
        {
            destination = null;
            error = $"Envelope member \"{name}\" is not a string.";
            return false;
        }

        destination = reader.GetString();
        error = null;
        return true;
    }
}
