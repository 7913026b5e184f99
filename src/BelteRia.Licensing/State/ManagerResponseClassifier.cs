using BelteRia.Licensing.Cbor;
using BelteRia.Licensing.Protocol;

namespace BelteRia.Licensing.State;

/// <summary>
/// Turns a checkout response into the <see cref="ManagerResponseOutcome"/> a
/// <see cref="LicenseStateMachine"/> acts on.
/// </summary>
/// <remarks>
/// <para>Every refusal here is SIGNED. The response body is parsed as an envelope and its signature
/// is verified against the key the MANIFEST resolves for the envelope's key id, <strong>never</strong>
/// against key material read out of the body. Doing the latter would let a refusal authenticate
/// itself. The manifest is this client's root of trust; the body is data.</para>
/// </remarks>
public static class ManagerResponseClassifier
{
    /// <summary>
    /// Sorts one checkout response: 429 and 5xx are retried without an envelope, every other status
    /// must carry an envelope verified against the manifest, and a body that fails verification is
    /// treated as transient, never as a refusal.
    /// </summary>
    public static ManagerResponseOutcome Classify(
        int httpStatus,
        TimeSpan? retryAfter,
        ReadOnlyMemory<byte>? body,
        ManagerResponseContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Rate limiting is checked before any envelope work, so a 429 with an empty or unsigned
        // body still yields a retry with the server's Retry-After.
        if (httpStatus == 429)
        {
            return new ManagerResponseOutcome.Transient("Rate limited (429).", retryAfter);
        }
        if (httpStatus >= 500 && httpStatus <= 599)
        {
            // A 5xx carries no verifiable envelope, so this branch deliberately does not require one.
            return new ManagerResponseOutcome.Transient($"Server error ({httpStatus}).", retryAfter);
        }

        // An unverifiable envelope drops the Retry-After and is reported as transient, so an
        // unsigned 4xx can never suspend, revoke or deactivate the installation.
        if (!TryVerifyEnvelope(body, context, out var envelope, out var error))
        {
            return new ManagerResponseOutcome.Transient("Envelope is invalid or incompatible: " + error, null);
        }

        switch (httpStatus)
        {
            case 200:
                return new ManagerResponseOutcome.Applied(envelope!);

            // A 400 or 401 means the request itself must change; only the signed reason tells the
            // caller whether clock evidence is involved.
            case 400:
            case 401:
                {
                    // A verified envelope whose payload cannot be read is still treated as
                    // transient rather than guessed into a refusal kind.
                    if (!TryReadRefusalReason(envelope!, context, out var reason, out var readError))
                    {
                        return new ManagerResponseOutcome.Transient(
                            "Envelope is invalid or incompatible: " + readError, null);
                    }
                    // stale_request is the only reason that changes the clock evidence.
                    return new ManagerResponseOutcome.RequestNeedsCorrection(
                        reason!,
                        string.Equals(reason, "stale_request", StringComparison.Ordinal));
                }

            // Reasons that map to no known kind still produce a definitive refusal, carrying
            // LicenseOverrideKind.Unknown alongside the raw reason text.
            case 403:
            case 409:
                {
                    if (!TryReadRefusalReason(envelope!, context, out var reason, out var readError))
                    {
                        return new ManagerResponseOutcome.Transient(
                            "Envelope is invalid or incompatible: " + readError, null);
                    }
                    // A verified reason is a definitive refusal because its producer was the manager.
                    return new ManagerResponseOutcome.DefinitiveRefusal(
                        new SignedRefusalOverride(SignedRefusalReasons.Classify(reason!), reason!));
                }

            default:
                // A status outside this contract: the Retry-After still bounds how soon to retry.
                return new ManagerResponseOutcome.Transient(
                    $"HTTP status {httpStatus} with a verified envelope is not one this contract describes.",
                    retryAfter);
        }
    }

    /// <summary>
    /// Verifies this response's envelope against the manifest key for its key id, or establishes why
    /// it cannot.
    /// </summary>
    private static bool TryVerifyEnvelope(
        ReadOnlyMemory<byte>? body,
        ManagerResponseContext context,
        out SignedEnvelope? envelope,
        out string? error)
    {
        envelope = null;
        if (body is not { } bytes)
        {
            error = "Response has no body.";
            return false;
        }
        if (!SignedEnvelope.TryParse(bytes, out var parsed, out var parseError))
        {
            error = parseError;
            return false;
        }
        // Resolution uses the current time from the context, so a key the manifest does not accept
        // for new envelopes at this moment rejects the response before any signature check.
        if (!context.Manifest.TryResolveForNewEnvelope(parsed!.KeyId, context.Now,
            out var key, out var resolveError))
        {
            error = resolveError;
            return false;
        }
        // The public key comes only from the manifest entry, never from the parsed body.
        if (!parsed.IsSignedBy(key!.PublicKey.Span))
        {
            error = "Signature does not verify against key \"" + key.KeyId + "\".";
            return false;
        }
        envelope = parsed;
        error = null;
        return true;
    }

    /// <summary>
    /// Reads the refusal reason from an envelope that has ALREADY been verified.
    /// </summary>
    private static bool TryReadRefusalReason(
        SignedEnvelope envelope,
        ManagerResponseContext context,
        out string? reason, out string? error)
    {
        reason = null;
        if (!CanonicalCbor.TryDecode(envelope.Payload, out var root, out var decodeError))
        {
            error = decodeError;
            return false;
        }
        if (root is not CborValue.Map map)
        {
            error = "Payload is not a CBOR map.";
            return false;
        }
        // The payload is bound to this product and to the nonce this request expected, so a signed
        // refusal captured from another product or an earlier request fails here.
        if (!ManagerErrorPayload.TryRead(map, context.Environment.Product, context.ExpectedNonce,
            out var payload, out var readError))
        {
            error = readError;
            return false;
        }
        reason = payload!.Reason;
        error = null;
        return true;
    }
}
