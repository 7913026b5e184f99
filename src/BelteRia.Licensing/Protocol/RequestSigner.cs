using System.Collections.Generic;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// Signs an outbound, activated-state lifecycle HTTP request (contract §5) with the installation's Ed25519 key.
/// </summary>
/// <remarks>
/// <para>The appliance itself reads the result of a <em>src = device</em> policy and never needs this; the server's <c>LicensingClient</c> is the
/// caller. It lives in the library rather than there because the signing string is the single thing two deployments must not
/// get subtly different — a one-character drift in how the path or the query is combined is a 401 that looks for all the world
/// like a lost key — and a method each would write for itself would drift in exactly that way.</para>
/// <para>The body and the signature are one continuous byte stream: the same exact bytes are the body hash and the request
/// entity, so the headers returned here and the payload handed to the transport must be produced from one source. The caller
/// hashes the bytes it will actually send rather than the ones it believed it was sending.</para>
/// </remarks>
public static class RequestSigner
{
    /// <summary>
    /// Signs one request.
    /// </summary>
    /// <param name="method">The HTTP method. Normalized to upper case, because the signing string must be deterministic and the two implementations must agree.</param>
    /// <param name="rawPath">The request path exactly as it will be sent. Interior escapes are preserved (contract §5.2); only a malformed escape is a caller bug, since nothing downstream of it is defined.</param>
    /// <param name="query">The query pairs as one ordered list. <see langword="null"/> and empty are the same request.</param>
    /// <param name="body">The exact bytes of the request entity — empty for a body-less request, which is not the same as sending no body.</param>
    /// <param name="installationId">The id the request is bound to. It is signed and is also the <c>X-Qualavo-Installation</c> value the server reads it from.</param>
    /// <param name="key">The installation's signing key.</param>
    /// <param name="timestamp">The instant to sign at. Taken as a parameter — never read from the clock here — so that the signing is a pure function and a test does not reach the system clock: the freshness window the server enforces is fail-closed, and a signer that stamped "now" itself could not be deterministic under test.</param>
    /// <param name="nonce">The freshness nonce. It is random and <b>must never be reused</b> — it is the replay key from which the receiver derives its dedupe jti, and a reused nonce with a reused body is a byte-identical signed request, i.e. a replay the server could not distinguish from the original.</param>
    public static SignedRequestHeaders Sign(
        string method,
        string rawPath,
        IEnumerable<KeyValuePair<string, string>>? query,
        ReadOnlySpan<byte> body,
        string installationId,
        IInstallationSigningKey key,
        DateTimeOffset timestamp,
        ReadOnlySpan<byte> nonce)
    {
        // Checked before any canonicalizing, so a missing key fails fast instead of after the
        // signing string has been built.
        ArgumentNullException.ThrowIfNull(key);
        // The id is both signed and returned as a header value, so an empty one would sign a
        // request the server has no installation to bind to.
        ArgumentException.ThrowIfNullOrEmpty(installationId);

        // What the server reconstructs when it verifies: the request URL it captured on arrival. An unnormalizable path is a
        // caller bug rather than a server condition, so it throws - the opposite call to the receiver's own header parsing,
        // which must reject rather than throw.
        if (!CanonicalHttpPath.TryNormalize(rawPath, out var canonicalPath, out var reason))
        {
            // Thrown rather than returned, because a bad path is the caller's bug; the message
            // names the path so that bug can be found.
            throw new ArgumentException($"\"{rawPath}\" is not a canonicalizable path: {reason}", nameof(rawPath));
        }

        // §5.3 - the order in the string is the caller's order and the server recomputes it byte-for-byte, so both sides have
        // to build it from this one function rather than by each interleaving the same pairs their own way.
        var canonicalQuery = CanonicalQuery.Build(query ?? []);

        // The same string is both signed and returned as the header, so the server verifies
        // exactly the text it receives rather than its own re-rendering of the instant.
        var timestampString = ContractTimestamp.ToContractString(timestamp);
        // Encoded once and reused in the message and the headers; encoding it twice would risk the
        // two drifting apart.
        var nonceBase64 = StrictBase64Url.Encode(nonce);

        // The argument order must match Build's segment order. Swapping two strings here still
        // compiles but signs a different message.
        var message = SignedRequestMessage.Build(method, canonicalPath, canonicalQuery, body, timestampString, nonceBase64, installationId);
        // Only the signature leaves the key; the message bytes are never returned, so the body the
        // caller sends must be the same span passed in here.
        var signature = key.Sign(message);

        // The body is not part of the result. The caller sends it separately, and it must be
        // byte-identical to the body hashed above.
        return new SignedRequestHeaders(installationId, timestampString, nonceBase64, StrictBase64Url.Encode(signature));
    }
}
