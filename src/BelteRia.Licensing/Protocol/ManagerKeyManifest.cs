namespace BelteRia.Licensing.Protocol;

using BelteRia.Licensing.Cbor;

/// <summary>
/// The verified, accepted <c>key_manifest</c>: the current set of document-signing keys and
/// the revocation epoch this build honours.
/// </summary>
/// <remarks>
/// <para>Acceptance is a single atomic step (spec §6.1). The bytes are parsed as an envelope,
/// the envelope signature is checked against the root public key embedded in this build (spec
/// §3.2 fixes it; it is never fetched from the feed), and the decoded payload is then checked
/// for schema version, product, epoch monotonicity, byte-level idempotency, and
/// resurrection. Until every gate passes, the previously persisted manifest and its keys
/// remain current (spec §8: a failed fetch changes nothing).</para>
/// </remarks>
public sealed class ManagerKeyManifest
{
    /// <summary>The only manifest schema version this client understands.</summary>
    public const int SchemaVersion = 1;

    /// <summary>The envelope <c>kind</c> string for a key manifest.</summary>
    public const string Kind = "key_manifest";

    private ManagerKeyManifest(
        ulong keysetEpoch,
        DateTimeOffset generatedAt,
        DateTimeOffset notAfter,
        IReadOnlyList<ManagerSigningKey> keys,
        string payloadBase64Url)
    {
        this.KeysetEpoch = keysetEpoch;
        this.GeneratedAt = generatedAt;
        this.NotAfter = notAfter;
        this.Keys = keys;
        this.PayloadBase64Url = payloadBase64Url;
    }

    /// <summary>The strictly increasing revocation epoch.</summary>
    public ulong KeysetEpoch { get; }

    /// <summary>When the Manager generated this manifest; informational.</summary>
    public DateTimeOffset GeneratedAt { get; }

    /// <summary>The bounded acceptance horizon (spec §6.1, recommended no more than 90 days).</summary>
    public DateTimeOffset NotAfter { get; }

    /// <summary>The full key set, including <c>retired</c> and <c>revoked</c> entries.</summary>
    public IReadOnlyList<ManagerSigningKey> Keys { get; }

    /// <summary>The accepted payload exactly as it was signed, for byte-level idempotency checks.</summary>
    public string PayloadBase64Url { get; }

    /// <summary>
    /// The key ids carrying the explicit <c>revoked</c> bit (spec §6.4 rule 1). These are the
    /// only ids added to a <see cref="KeyManifestState" />'s revocation set; absence from
    /// the manifest is never a revocation signal.
    /// </summary>
    public IReadOnlySet<string> RevokedKeyIds => this.Keys
        .Where(k => k.Status == ManagerKeyStatus.Revoked)
        .Select(k => k.KeyId)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Accepts the bytes of a downloaded <c>key_manifest.json</c> against the accepted state.
    /// </summary>
    /// <param name="utf8Json">The exact UTF-8 bytes served by the Manager.</param>
    /// <param name="environment">The trust inputs compiled into this build.</param>
    /// <param name="previous">The currently accepted key manifest and revocation state.</param>
    /// <param name="now">The clock, held no lower than <paramref name="previous" />.</param>
    /// <param name="manifest">The accepted manifest when this returns <see langword="true" />.</param>
    /// <param name="error">A diagnostic message when this returns <see langword="false" />.</param>
    public static bool TryAccept(
        ReadOnlyMemory<byte> utf8Json,
        LicensingEnvironment environment,
        KeyManifestState previous,
        DateTimeOffset now,
        out ManagerKeyManifest? manifest,
        out string? error)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(previous);
        manifest = null;
        // Parsing the envelope happens before any trust check, so malformed bytes fail here with
        // the parser's own error and never reach signature verification.
        if (!SignedEnvelope.TryParse(utf8Json, out SignedEnvelope envelope, out error))
        {
            return false;
        }

        // The manifest is itself signed by the root key, so its kid must be the root id and
        // its signature must verify against the embedded public key, not any manifest key.
        if (!string.Equals(envelope.KeyId, environment.RootKeyId, StringComparison.Ordinal))
        {
            error = $"Key manifest is signed by key_id \"{envelope.KeyId}\", but this build only " +
                $"trusts the root key \"{environment.RootKeyId}\".";
            return false;
        }

        // The key id match above is only a label check; this signature check against the embedded
        // root public key is what actually establishes trust.
        if (!envelope.IsSignedBy(environment.RootPublicKey.Span))
        {
            error = "Key manifest signature does not verify against the embedded root public key.";
            return false;
        }

        if (!TryReadSemantics(envelope.Payload, environment.Product, now, previous, out manifest, out error))
        {
            return false;
        }

        // Runs only after every payload gate has passed, so a manifest that also fails a semantic
        // check is reported by that check rather than by the epoch rule. The epoch rules are
        // applied only here and not in FromPersisted.
        if (!TryApplyEpochRules(previous, manifest!.KeysetEpoch, envelope.PayloadBase64Url, out error))
        {
            manifest = null;
            return false;
        }

        // Rebuilt because TryReadSemantics leaves PayloadBase64Url empty; the envelope's own
        // base64url string is stored so a later fetch of the same epoch can be compared byte for
        // byte.
        manifest = new ManagerKeyManifest(
            manifest.KeysetEpoch,
            manifest.GeneratedAt,
            manifest.NotAfter,
            manifest.Keys,
            envelope.PayloadBase64Url);
        error = null;
        return true;
    }

    /// <summary>
    /// Rehydrates a key manifest previously persisted by this client (spec §6.3).
    /// </summary>
    /// <param name="payloadBase64Url">The persisted accepted payload.</param>
    /// <param name="expectedProduct">The product compiled into this build.</param>
    /// <param name="now">The clock, subject to the same time rules as <see cref="TryAccept" />.</param>
    /// <param name="previous">The in-process accepted state to check against.</param>
    /// <param name="manifest">The rehydrated manifest when this returns <see langword="true" />.</param>
    /// <param name="error">A diagnostic message when this returns <see langword="false" />.</param>
    /// <remarks>
    /// Re-verifying the payload against <paramref name="previous" /> re-applies the resurrection
    /// rule to the persisted file too, so a manually edited state file cannot make a revoked key
    /// good again.
    /// </remarks>
    public static bool FromPersisted(
        string payloadBase64Url,
        string expectedProduct,
        DateTimeOffset now,
        KeyManifestState previous,
        out ManagerKeyManifest? manifest,
        out string? error)
    {
        ArgumentException.ThrowIfNullOrEmpty(expectedProduct);
        ArgumentNullException.ThrowIfNull(previous);
        manifest = null;
        // Persisted bytes skip the envelope and signature checks entirely, so the payload's
        // content rules in TryReadSemantics are the only gates applied to them here.
        if (!StrictBase64Url.TryDecode(payloadBase64Url, out byte[] payloadBytes, out string? decodeError))
        {
            error = "Persisted key manifest payload is not valid base64url: " + decodeError;
            return false;
        }

        // The resurrection rule still runs against previous, but the epoch and idempotency rules
        // in TryApplyEpochRules are not applied on this path.
        if (!TryReadSemantics(payloadBytes, expectedProduct, now, previous, out manifest, out error))
        {
            return false;
        }

        // The caller's original base64url string is kept rather than re-encoding the decoded
        // bytes, so later comparisons use exactly the text that was persisted.
        manifest = new ManagerKeyManifest(
            manifest!.KeysetEpoch,
            manifest.GeneratedAt,
            manifest.NotAfter,
            manifest.Keys,
            payloadBase64Url);
        error = null;
        return true;
    }

    private static bool TryReadSemantics(
        ReadOnlyMemory<byte> payloadBytes,
        string expectedProduct,
        DateTimeOffset now,
        KeyManifestState previous,
        out ManagerKeyManifest? manifest,
        out string? error)
    {
        manifest = null;
        if (!CanonicalCbor.TryDecode(payloadBytes, out CborValue value, out string? decodeError))
        {
            error = "Key manifest payload is invalid: " + decodeError;
            return false;
        }

        if (value is not CborValue.Map map)
        {
            error = "Key manifest payload is not a CBOR map.";
            return false;
        }

        // The reader collects the first failure and its fields return placeholder values
        // afterwards, so all reads happen before a single Failed check, and none of the values are
        // used when it has failed.
        CborFieldReader reader = new CborFieldReader(map, Kind);
        ulong schemaVersion = reader.Integer("schema_version");
        string kind = reader.Text("kind");
        string product = reader.Text("product");
        ulong keysetEpoch = reader.Integer("keyset_epoch");
        DateTimeOffset generatedAt = reader.Timestamp("generated_at");
        DateTimeOffset notAfter = reader.Timestamp("not_after");
        IReadOnlyList<CborValue> keyItems = reader.Array("keys");
        if (reader.Failed)
        {
            error = reader.Error;
            return false;
        }

        if (schemaVersion != SchemaVersion)
        {
            error = $"Key manifest declares schema_version {schemaVersion}; " +
                $"this client understands {SchemaVersion}.";
            return false;
        }

        // A mismatch on `kind` is distinguishable from corruption in the diagnostic because
        // the payload already decoded cleanly to this point (spec §6.1, resilience rule).
        if (!string.Equals(kind, Kind, StringComparison.Ordinal))
        {
            error = $"Key manifest declares kind \"{kind}\" instead of \"{Kind}\".";
            return false;
        }

        if (!string.Equals(product, expectedProduct, StringComparison.Ordinal))
        {
            error = $"Key manifest is for product \"{product}\", not \"{expectedProduct}\".";
            return false;
        }

        // keyset_epoch must be at least 1. For example, an epoch of 1 passes, while 0 is refused
        // even on a first acceptance.
        if (keysetEpoch < 1)
        {
            error = "Key manifest declares keyset_epoch 0; the contract requires at least 1.";
            return false;
        }

        // A manifest whose generated_at equals not_after passes this check, but it would then fail
        // the expiry check below for any now at or after that instant.
        if (generatedAt > notAfter)
        {
            error = "Key manifest was generated after its own not_after.";
            return false;
        }

        // not_after is exclusive, so a manifest stops being accepted at the instant now equals
        // not_after, not one tick later.
        if (now >= notAfter)
        {
            error = $"Key manifest expired at {ContractTimestamp.ToContractString(notAfter)}, " +
                $"and the effective time is {ContractTimestamp.ToContractString(now)}.";
            return false;
        }

        if (!TryReadKeys(keyItems, out IReadOnlyList<ManagerSigningKey> keys, out error))
        {
            return false;
        }

        // Runs against previous on both the fetch and persisted paths, before any epoch rule, so a
        // key resurrected at a higher epoch is still refused.
        if (!TryRefuseResurrection(previous, keys, out error))
        {
            return false;
        }

        // Epoch monotonicity and byte-level idempotency are checked by TryAccept, which
        // holds the payload bytes; callers fill in the payload afterwards.
        manifest = new ManagerKeyManifest(keysetEpoch, generatedAt, notAfter, keys, payloadBase64Url: string.Empty);
        error = null;
        return true;
    }

    /// <summary>
    /// Resolves the key an envelope names for <strong>new signature verification</strong>
    /// (spec §6.5). Only <c>active</c> keys inside their validity window qualify.
    /// </summary>
    /// <param name="keyId">The <c>kid</c> from the envelope being verified.</param>
    /// <param name="now">The current time.</param>
    /// <param name="key">The resolved key when this returns <see langword="true" />.</param>
    /// <param name="error">A diagnostic message when this returns <see langword="false" />.</param>
    public bool TryResolveForNewEnvelope(
        string keyId,
        DateTimeOffset now,
        out ManagerSigningKey? key,
        out string? error)
    {
        if (!this.TryFind(keyId, out key, out error))
        {
            return false;
        }

        // Retired keys are found by TryFind but rejected here; they can still verify persisted
        // documents through TryResolveForPersistedDocument.
        if (key!.Status != ManagerKeyStatus.Active)
        {
            error = $"Key \"{keyId}\" is {key.Status.ToString().ToLowerInvariant()} and cannot sign a new envelope.";
            key = null;
            return false;
        }

        // The key's validity window is half-open, [NotBefore, NotAfter): a key with NotAfter at
        // 12:00 rejects now equal to 12:00.
        if (now < key.NotBefore || now >= key.NotAfter)
        {
            error = $"Key \"{keyId}\" is outside its validity window " +
                $"({ContractTimestamp.ToContractString(key.NotBefore)} to {ContractTimestamp.ToContractString(key.NotAfter)}).";
            key = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Resolves the key for an already persisted license document (spec §6.5): revocation
    /// applies, but <c>not_before</c> and <c>not_after</c> do not.
    /// </summary>
    /// <param name="keyId">The <c>key_id</c> recorded in the persisted document.</param>
    /// <param name="key">The resolved key when this returns <see langword="true" />.</param>
    /// <param name="error">A diagnostic message when this returns <see langword="false" />.</param>
    public bool TryResolveForPersistedDocument(
        string keyId,
        out ManagerSigningKey? key,
        out string? error)
    {
        if (!this.TryFind(keyId, out key, out error))
        {
            return false;
        }

        // Retired keys and keys outside their validity window still resolve here; only the revoked
        // status blocks a persisted document.
        if (key!.Status == ManagerKeyStatus.Revoked)
        {
            error = $"Key \"{keyId}\" is revoked, which invalidates documents it signed, " +
                "including persisted ones.";
            key = null;
            return false;
        }

        return true;
    }

    private bool TryFind(string keyId, out ManagerSigningKey? key, out string? error)
    {
        // Linear search with ordinal comparison. TryReadKeys guarantees key ids are unique, so the
        // first match is the only match.
        foreach (ManagerSigningKey candidate in this.Keys)
        {
            if (string.Equals(candidate.KeyId, keyId, StringComparison.Ordinal))
            {
                key = candidate;
                error = null;
                return true;
            }
        }

        key = null;
        error = $"Key \"{keyId}\" is not in the accepted key manifest (epoch {this.KeysetEpoch}).";
        return false;
    }

    private static bool TryReadKeys(
        IReadOnlyList<CborValue> items,
        out IReadOnlyList<ManagerSigningKey> keys,
        out string? error)
    {
        keys = null!;
        List<ManagerSigningKey> parsed = new List<ManagerSigningKey>(items.Count);
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < items.Count; index++)
        {
            if (items[index] is not CborValue.Map map)
            {
                error = $"Key manifest entry {index} is not a CBOR map.";
                return false;
            }

            CborFieldReader reader = new CborFieldReader(map, $"key manifest entry {index}");
            string keyId = reader.Text("key_id");
            // public_key is read as exactly 32 bytes; the reader records a failure for any other
            // length.
            ReadOnlyMemory<byte> publicKey = reader.Bytes("public_key", 32);
            DateTimeOffset notBefore = reader.Timestamp("not_before");
            DateTimeOffset notAfter = reader.Timestamp("not_after");
            string status = reader.Text("status");
            if (reader.Failed)
            {
                error = reader.Error;
                return false;
            }

            if (keyId.Length == 0)
            {
                error = $"Key manifest entry {index} has an empty key_id.";
                return false;
            }

            // Duplicate ids are refused outright rather than keeping one entry, so TryFind's
            // first-match lookup is never ambiguous.
            if (!seen.Add(keyId))
            {
                error = $"Key manifest lists key_id \"{keyId}\" more than once.";
                return false;
            }

            // An empty or inverted window is refused; for example, not_before equal to not_after
            // would leave no instant in which the key could be used.
            if (notBefore >= notAfter)
            {
                error = $"Key \"{keyId}\" has not_before at or after not_after.";
                return false;
            }

            if (!TryReadStatus(status, out ManagerKeyStatus parsedStatus))
            {
                error = $"Key \"{keyId}\" declares unknown status \"{status}\".";
                return false;
            }

            parsed.Add(new ManagerSigningKey(keyId, publicKey, notBefore, notAfter, parsedStatus));
        }

        keys = parsed;
        error = null;
        return true;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Active" is treated as unknown. The status assigned
    /// on the default branch is only a placeholder for the out parameter and is never used, because
    /// the caller fails on false.
    /// </summary>
    private static bool TryReadStatus(string text, out ManagerKeyStatus status)
    {
        switch (text)
        {
            case "active":
                status = ManagerKeyStatus.Active;
                return true;
            case "retired":
                status = ManagerKeyStatus.Retired;
                return true;
            case "revoked":
                status = ManagerKeyStatus.Revoked;
                return true;
            default:
                status = ManagerKeyStatus.Active;
                return false;
        }
    }

    private static bool TryApplyEpochRules(
        KeyManifestState previous,
        ulong keysetEpoch,
        string payloadBase64Url,
        out string? error)
    {
        // An epoch equal to the highest accepted one is allowed through to the idempotency check
        // below; only a strictly lower epoch is a regression.
        if (keysetEpoch < previous.HighestAcceptedEpoch)
        {
            error = $"Key manifest declares keyset_epoch {keysetEpoch}, which is lower than the " +
                $"highest already accepted ({previous.HighestAcceptedEpoch}). This is a regression.";
            return false;
        }

        // When no payload has been accepted yet (AcceptedPayloadBase64Url is null), an equal epoch
        // passes without comparison. A higher epoch always passes, whatever its bytes.
        if (keysetEpoch == previous.HighestAcceptedEpoch &&
            previous.AcceptedPayloadBase64Url is { } acceptedPayload &&
            !string.Equals(payloadBase64Url, acceptedPayload, StringComparison.Ordinal))
        {
            // Refuse an idempotency violation instead of silently choosing a winner: the same
            // epoch must carry byte-identical bytes wherever it is served (spec §6.1 rule 3).
            error = "Key manifest repeats keyset_epoch " + keysetEpoch +
                " with different payload bytes than the one already accepted.";
            return false;
        }

        error = null;
        return true;
    }

    private static bool TryRefuseResurrection(
        KeyManifestState previous,
        IReadOnlyList<ManagerSigningKey> keys,
        out string? error)
    {
        foreach (ManagerSigningKey key in keys)
        {
            // A key already observed as revoked must stay revoked. Dropping it from the manifest
            // entirely passes this check, because absence is never treated as a status change.
            if (key.Status != ManagerKeyStatus.Revoked &&
                previous.KeyIdsObservedRevoked.Contains(key.KeyId))
            {
                error = $"Key manifest lists \"{key.KeyId}\" as {key.Status.ToString().ToLowerInvariant()}, " +
                    "but this installation has already observed it as revoked.";
                return false;
            }
        }

        error = null;
        return true;
    }
}
