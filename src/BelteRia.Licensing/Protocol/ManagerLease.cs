using BelteRia.Licensing.Cbor;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// A signed subscription authorisation lease (manager protocol §3.10), fully
/// parsed and verified: signature, encoding, schema, product binding,
/// installation binding, nonce, version and revocation-epoch limits, and the
/// internal ordering of every deadline.
/// <para>
/// Everything a caller reads off an instance has already been accepted; there
/// is deliberately no constructor over raw fields, because a
/// <c>ManagerLease</c> that exists is, by construction, one that could be
/// persisted and presented at startup as <c>last_lease.payload_b64u</c>.
/// </para>
/// <para>
/// Persistence keeps the envelope exactly as received: <see cref="PayloadBase64Url"/>
/// is the <c>base64url(unprotected(CBOR_MAP))</c> string, and
/// <see cref="FromPersisted"/> re-parses it with the same strict rules and
/// yields precisely the instance that <see cref="TryRead"/> produced when the
/// lease first arrived (manager protocol §3.10.13). Neither the derived
/// Base64URL-encoding of the canonical map nor the Base64-encoding of the
/// received bytes is an acceptable representation.
/// </para>
/// </summary>
public sealed class ManagerLease
{
    /// <summary>The one lease schema this client understands.</summary>
    public const int SchemaVersion = 1;

    /// <summary>The lease's <c>kind</c>.</summary>
    public const string Kind = "lease";

    /// <summary>
    /// The contractual floor for <c>allocated_concurrent_users</c>
    /// (manager protocol §9.2 rule 6; licence spec §17.3).
    /// </summary>
    public const ulong MinimumAllocatedConcurrentUsers = 5;

    private ManagerLease(
        string subscriptionId,
        string accountId,
        string installationId,
        string clusterId,
        string leaseId,
        DateTimeOffset issuedAt,
        DateTimeOffset refreshAfter,
        DateTimeOffset offlineGraceNotAfter,
        DateTimeOffset expiresAt,
        DateTimeOffset subscriptionNotAfter,
        DateTimeOffset serverTime,
        ulong maxConcurrentUsersInformational,
        ulong allocatedConcurrentUsers,
        SemanticVersion minimumSupportedVersion,
        ulong revocationEpoch,
        string nonce,
        CborValue.Map features,
        string signingKeyId,
        string payloadBase64Url)
    {
        SubscriptionId = subscriptionId;
        AccountId = accountId;
        InstallationId = installationId;
        ClusterId = clusterId;
        LeaseId = leaseId;
        IssuedAt = issuedAt;
        RefreshAfter = refreshAfter;
        OfflineGraceNotAfter = offlineGraceNotAfter;
        ExpiresAt = expiresAt;
        SubscriptionNotAfter = subscriptionNotAfter;
        ServerTime = serverTime;
        MaxConcurrentUsersInformational = maxConcurrentUsersInformational;
        AllocatedConcurrentUsers = allocatedConcurrentUsers;
        MinimumSupportedVersion = minimumSupportedVersion;
        RevocationEpoch = revocationEpoch;
        Nonce = nonce;
        Features = features;
        SigningKeyId = signingKeyId;
        PayloadBase64Url = payloadBase64Url;
    }

    /// <summary>The leased subscription.</summary>
    public string SubscriptionId { get; }

    /// <summary>The account.</summary>
    public string AccountId { get; }

    /// <summary>The installation this lease authorises.</summary>
    public string InstallationId { get; }

    /// <summary>The cluster identifier, if the lease carries one.</summary>
    public string ClusterId { get; }

    /// <summary>The lease's own identifier.</summary>
    public string LeaseId { get; }

    /// <summary>When the lease was signed.</summary>
    public DateTimeOffset IssuedAt { get; }

    /// <summary>
    /// The time at which the client should attempt renewal. Purely advisory:
    /// it confers no functional right.
    /// </summary>
    public DateTimeOffset RefreshAfter { get; }

    /// <summary>After this instant offline operation is no longer authorised (floored behaviour).</summary>
    public DateTimeOffset OfflineGraceNotAfter { get; }

    /// <summary>The ultimate lease deadline.</summary>
    public DateTimeOffset ExpiresAt { get; }

    /// <summary>
    /// The earliest <c>current_period_end</c> over the subscription's
    /// services; no grace window on this client may extend past it.
    /// </summary>
    public DateTimeOffset SubscriptionNotAfter { get; }

    /// <summary>The signing server's clock.</summary>
    public DateTimeOffset ServerTime { get; }

    /// <summary>The per-installation cap on concurrent users; informational, enforced by the manager's own limiter.</summary>
    public ulong MaxConcurrentUsersInformational { get; }

    /// <summary>
    /// The number of concurrent-user slots actually reserved; may exceed
    /// <see cref="MaxConcurrentUsersInformational"/>. May never be below
    /// <see cref="MinimumAllocatedConcurrentUsers"/>.
    /// </summary>
    public ulong AllocatedConcurrentUsers { get; }

    /// <summary>The lowest product version this lease accepts; a "reject, do not renew" obligation, not a transport-level change.</summary>
    public SemanticVersion MinimumSupportedVersion { get; }

    /// <summary>
    /// The subscription's irreversible revocation generation, as decided by
    /// the server at the time this lease was signed. The client keeps the
    /// highest value it has ever accepted for this subscription and rejects
    /// anything lower; an equal value carries no new information and is
    /// accepted on its own merits.
    /// </summary>
    public ulong RevocationEpoch { get; }

    /// <summary>The request nonce this lease answers. Binds the lease to the request and prevents replay of an old, higher-counter lease.</summary>
    public string Nonce { get; }

    /// <summary>Non-cryptographic feature flags, canonicalised and order-independent. No conclusion may be taken for an absent feature.</summary>
    public CborValue.Map Features { get; }

    /// <summary>The signing key, for diagnostics.</summary>
    public string SigningKeyId { get; }

    /// <summary>
    /// The <c>base64url(unprotected(CBOR_MAP))</c> string exactly as
    /// received: the byte form that is persisted and presented at startup
    /// (manager protocol §3.10.13). Never re-derived from the parsed fields.
    /// </summary>
    public string PayloadBase64Url { get; }

    /// <summary>
    /// Whether the named feature flag is present and set to <c>true</c>.
    /// Absence is not a conclusion in either direction.
    /// </summary>
    public bool IsFeatureEnabled(string name) => Features.Find(name) is CborValue.Boolean { Value: true };

    /// <summary>
    /// Parses and verifies a lease response envelope, anchoring its signing
    /// key to a manifest whose pinned markers are present.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Checks, each refusing with an error rather than returning a lease:
    /// envelope shape, signature, canonical encoding of the payload, schema
    /// and kind, product and installation binding, nonce, version and
    /// revocation-epoch limits, the
    /// <c>offline_grace_not_after &lt; expires_at &lt;= subscription_not_after</c>
    /// ordering (and the rest of the deadline ordering), and the signing key's own
    /// <c>not_after</c>.
    /// </para>
    /// <para>
    /// The key and manifest that produced this lease are bound here, not
    /// inferred later: a lease whose <c>expires_at</c> would outlast the
    /// signing key's <see cref="ManagerSigningKey.NotAfter"/> or the anchor
    /// manifest's <see cref="ManagerKeyManifest.NotAfter"/> is rejected
    /// (manager protocol §3.10.12).
    /// </para>
    /// </remarks>
    /// <param name="utf8Json">The exact UTF-8 JSON response bytes, as received.</param>
    /// <param name="context">The acceptance context.</param>
    /// <param name="lease">The verified lease, or <c>null</c> on failure.</param>
    /// <param name="error">The reason for a failure, or <c>null</c>.</param>
    /// <returns><c>true</c> when the lease was accepted; otherwise <c>false</c>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="context"/> is <c>null</c>.</exception>
    public static bool TryAccept(ReadOnlyMemory<byte> utf8Json, LeaseAcceptanceContext context, out ManagerLease? lease, out string? error)
    {
        ArgumentNullException.ThrowIfNull(context);
        lease = null;

        // The envelope is parsed from the exact received bytes, so the signature below covers what
        // the server sent and not a re-serialised form.
        if (!SignedEnvelope.TryParse(utf8Json, out SignedEnvelope envelope, out error))
        {
            return false;
        }

        // The key is looked up by the envelope's own key id and checked against the manifest at
        // context.Now before any signature work. Failure leaves error set by the manifest, and
        // success yields a non-null key.
        if (!context.Manifest.TryResolveForNewEnvelope(envelope.KeyId, context.Now, out ManagerSigningKey? signingKey, out error))
        {
            return false;
        }

        // The signature is checked before the payload is decoded, so no unverified bytes ever
        // reach the CBOR decoder or the field checks.
        if (!envelope.IsSignedBy(signingKey.PublicKey.Span))
        {
            error = $"Lease signature does not verify against key \"{signingKey.KeyId}\".";
            return false;
        }

        // Canonical decoding refuses encodings that a lax decoder would accept. Two byte strings
        // for the same map can therefore not both verify.
        if (!CanonicalCbor.TryDecode(envelope.Payload, out CborValue? payload, out string? payloadError))
        {
            error = $"Lease payload is invalid: {payloadError}";
            return false;
        }

        if (payload is not CborValue.Map map)
        {
            error = "Lease payload is not a CBOR map.";
            return false;
        }

        // The received base64url string is passed through unchanged. It becomes PayloadBase64Url
        // and is never re-derived from the decoded map.
        return TryRead(map, context, signingKey, envelope.PayloadBase64Url, out lease, out error);
    }

    /// <summary>
    /// Reads a lease out of an already-decoded <c>unprotected</c> CBOR map.
    /// </summary>
    /// <remarks>
    /// This is the part of <see cref="TryAccept"/> that depends only on a
    /// map, a key and an acceptance context rather than on an envelope
    /// arriving off the wire.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="context"/> is <c>null</c>.</exception>
    public static bool TryRead(CborValue.Map map, LeaseAcceptanceContext context, ManagerSigningKey signingKey, string payloadBase64Url, out ManagerLease? lease, out string? error)
    {
        // Every other input comes from the context. The map, key and manifest are null-checked in
        // TryReadCore.
        ArgumentNullException.ThrowIfNull(context);

        return TryReadCore(map, context.Environment.Product, context.InstallationId, context.ExpectedNonce, context.ProductVersion, context.HighestAcceptedRevocationEpoch, signingKey, context.Manifest, payloadBase64Url, out lease, out error);
    }

    /// <summary>
    /// Re-reads a lease previously persisted as
    /// <c>last_lease.payload_b64u</c>, running every field check again, so
    /// that the object returned here is exactly the object
    /// <see cref="TryRead"/> returned when the lease first arrived
    /// (manager protocol §3.10.13; startup §3 step 5).
    /// </summary>
    /// <param name="payloadBase64Url">The persisted
    /// <c>base64url(unprotected(CBOR_MAP))</c> string.</param>
    /// <param name="signingKey">The key that signed the lease when it first
    /// arrived (<see cref="ManagerSigningKey"/>, from the verified startup
    /// manifest).</param>
    /// <param name="manifest">The manifest that authorised
    /// <paramref name="signingKey"/>; a lease must not outlive this
    /// manifest's own <see cref="ManagerKeyManifest.NotAfter"/>.</param>
    /// <param name="expectedProduct">The product this instance is running.</param>
    /// <param name="expectedInstallationId">This instance's installation identifier.</param>
    /// <param name="productVersion">This instance's own product version.</param>
    /// <param name="lease">The re-verified lease, or <c>null</c> on failure.</param>
    /// <param name="error">The reason for a failure, or <c>null</c>.</param>
    /// <returns><c>true</c> when the persisted lease still verifies; otherwise <c>false</c>.</returns>
    /// <exception cref="ArgumentException"><paramref name="expectedProduct"/> or
    /// <paramref name="expectedInstallationId"/> is <c>null</c> or empty.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="signingKey"/>,
    /// <paramref name="manifest"/> or <paramref name="productVersion"/> is <c>null</c>.</exception>
    public static bool FromPersisted(string payloadBase64Url, ManagerSigningKey signingKey, ManagerKeyManifest manifest, string expectedProduct, string expectedInstallationId, SemanticVersion productVersion, out ManagerLease? lease, out string? error)
    {
        // Only these three arguments are checked up front. signingKey and manifest are
        // null-checked in TryReadCore, after the payload has decoded.
        ArgumentException.ThrowIfNullOrEmpty(expectedProduct);
        ArgumentException.ThrowIfNullOrEmpty(expectedInstallationId);
        ArgumentNullException.ThrowIfNull(productVersion);

        lease = null;

        // Strict decoding keeps the persisted string in the exact form it was received. Any other
        // alphabet or padding fails here.
        if (!StrictBase64Url.TryDecode(payloadBase64Url, out byte[]? payloadBytes, out string? base64Error))
        {
            error = $"Persisted lease payload is not valid base64url: {base64Error}";
            return false;
        }

        if (!CanonicalCbor.TryDecode(payloadBytes, out CborValue? payload, out string? payloadError))
        {
            error = $"Persisted lease payload is invalid: {payloadError}";
            return false;
        }

        if (payload is not CborValue.Map map)
        {
            error = "Persisted lease payload is not a CBOR map.";
            return false;
        }

        // A persisted activation result wraps the lease under the "lease" key and is unwrapped to
        // the inner map. A bare lease map passes through unchanged.
        if (!TryUnwrapActivationResult(map, out map, out string? unwrapError))
        {
            error = unwrapError;
            return false;
        }

        // No expectedNonce: a persisted lease has no request to bind to.
        return TryReadCore(map, expectedProduct, expectedInstallationId, expectedNonce: null, productVersion, highestAcceptedRevocationEpoch: 0, signingKey, manifest, payloadBase64Url, out lease, out error);
    }

    /// <summary>
    /// Unwraps a <c>kind = "activation_result"</c> map to the inner
    /// <c>lease</c> map it carries (manager protocol §3.10.2); any other map
    /// is returned unchanged.
    /// </summary>
    private static bool TryUnwrapActivationResult(CborValue.Map map, out CborValue.Map unwrapped, out string? error)
    {
        unwrapped = map;
        error = null;

        if (map.Find("kind") is not CborValue.Text { Value: "activation_result" })
        {
            return true;
        }

        // Kind is "lease", so this looks up the inner map under the key "lease".
        if (map.Find(Kind) is not CborValue.Map inner)
        {
            error = "Persisted activation result carries no lease map.";
            return false;
        }

        unwrapped = inner;
        return true;
    }

    private static bool TryReadCore(
        CborValue.Map map,
        string expectedProduct,
        string expectedInstallationId,
        string? expectedNonce,
        SemanticVersion productVersion,
        ulong highestAcceptedRevocationEpoch,
        ManagerSigningKey signingKey,
        ManagerKeyManifest manifest,
        string payloadBase64Url,
        out ManagerLease? lease,
        out string? error)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(signingKey);
        ArgumentNullException.ThrowIfNull(manifest);

        lease = null;

        // The reader records the first failure and does not throw. All fields are read
        // unconditionally, and Failed is checked once afterwards.
        var reader = new CborFieldReader(map, Kind);

        ulong schemaVersion = reader.Integer("schema_version");
        string kind = reader.Text("kind");
        string product = reader.Text("product");
        string subscriptionId = reader.Text("subscription_id");
        string accountId = reader.Text("account_id");
        string installationId = reader.Text("installation_id");
        // cluster_id is the only optional text field. Every other missing or mistyped field fails
        // the whole lease.
        string clusterId = reader.OptionalText("cluster_id");
        string leaseId = reader.Text("lease_id");
        DateTimeOffset issuedAt = reader.Timestamp("issued_at");
        DateTimeOffset refreshAfter = reader.Timestamp("refresh_after");
        DateTimeOffset offlineGraceNotAfter = reader.Timestamp("offline_grace_not_after");
        DateTimeOffset expiresAt = reader.Timestamp("expires_at");
        DateTimeOffset subscriptionNotAfter = reader.Timestamp("subscription_not_after");
        ulong maxConcurrentUsers = reader.Integer("max_concurrent_users");
        ulong allocatedConcurrentUsers = reader.Integer("allocated_concurrent_users");
        CborValue.Map features = reader.Map("features");
        string minimumSupportedVersion = reader.Text("minimum_supported_version");
        ulong revocationEpoch = reader.Integer("revocation_epoch");

        // server_time and nonce are required even when the nonce is not compared (persisted
        // leases).
        DateTimeOffset serverTime = reader.Timestamp("server_time");
        string nonce = reader.Text("nonce");

        if (reader.Failed)
        {
            error = reader.Error;
            return false;
        }

        // Schema and kind are checked before any binding, so an unknown layout is named as such
        // rather than as a mismatch.
        if (schemaVersion != SchemaVersion)
        {
            error = $"Lease declares schema_version {schemaVersion}; this client understands {SchemaVersion}.";
            return false;
        }

        if (!string.Equals(kind, Kind, StringComparison.Ordinal))
        {
            error = $"Lease declares kind \"{kind}\" instead of \"{Kind}\".";
            return false;
        }

        // Product, installation and nonce use ordinal comparison, so case or culture differences
        // are mismatches.
        if (!string.Equals(product, expectedProduct, StringComparison.Ordinal))
        {
            error = $"Lease is for product \"{product}\", not \"{expectedProduct}\".";
            return false;
        }

        if (!string.Equals(installationId, expectedInstallationId, StringComparison.Ordinal))
        {
            error = "Lease is for another installation.";
            return false;
        }

        // A null expected nonce skips only this check. FromPersisted relies on that because it has
        // no request to bind to.
        if (expectedNonce is not null && !string.Equals(nonce, expectedNonce, StringComparison.Ordinal))
        {
            error = "Lease nonce does not match the nonce of the request that asked for it.";
            return false;
        }

        // The version text is parsed only after the bindings pass. A malformed value is therefore
        // reported only for a lease meant for this installation.
        if (!SemanticVersion.TryParse(minimumSupportedVersion, out SemanticVersion? minimumVersion, out string? versionError))
        {
            error = $"Lease minimum_supported_version is invalid: {versionError}";
            return false;
        }

        // Limits come before deadlines. The first failing rule supplies the error, and the lease
        // is never built.
        if (!TryCheckLimits(allocatedConcurrentUsers, minimumVersion, productVersion, revocationEpoch, highestAcceptedRevocationEpoch, out error))
        {
            return false;
        }

        if (!TryCheckDeadlines(issuedAt, refreshAfter, offlineGraceNotAfter, expiresAt, subscriptionNotAfter, serverTime, signingKey, manifest, out error))
        {
            return false;
        }

        // Construction happens only after every check, which is why the constructor is private.
        lease = new ManagerLease(
            subscriptionId,
            accountId,
            installationId,
            clusterId,
            leaseId,
            issuedAt,
            refreshAfter,
            offlineGraceNotAfter,
            expiresAt,
            subscriptionNotAfter,
            serverTime,
            maxConcurrentUsers,
            allocatedConcurrentUsers,
            minimumVersion!,
            revocationEpoch,
            nonce,
            features,
            signingKey.KeyId,
            payloadBase64Url);
        // Error is cleared on success so callers can rely on null meaning accepted.
        error = null;
        return true;
    }

    private static bool TryCheckLimits(ulong allocatedConcurrentUsers, SemanticVersion minimumSupportedVersion, SemanticVersion productVersion, ulong revocationEpoch, ulong highestAcceptedRevocationEpoch, out string? error)
    {
        // §9.2 rule 6: the floor applies client-side, even if the server
        // forgot.
        if (allocatedConcurrentUsers < MinimumAllocatedConcurrentUsers)
        {
            // With the floor of 5, an allocation of 4 is refused and 5 is accepted, whatever
            // max_concurrent_users says.
            error = $"Lease allocates {allocatedConcurrentUsers} concurrent user(s), below the " +
                $"contractual floor of {MinimumAllocatedConcurrentUsers}.";
            return false;
        }

        // A positive result means the minimum is newer than this product. An equal version is
        // accepted, so minimum 2.1.0 with product 2.1.0 passes.
        if (minimumSupportedVersion.CompareTo(productVersion) > 0)
        {
            error = $"Lease requires product version {minimumSupportedVersion} or newer, " +
                $"and this product is {productVersion}.";
            return false;
        }

        // An equal epoch passes. FromPersisted passes 0, which lets any stored epoch through, so
        // regression against stored state is left to the caller there.
        if (revocationEpoch < highestAcceptedRevocationEpoch)
        {
            error = $"Lease declares revocation_epoch {revocationEpoch}, lower than the highest " +
                $"already accepted ({highestAcceptedRevocationEpoch}). This is a regression.";
            return false;
        }

        error = null;
        return true;
    }

    private static bool TryCheckDeadlines(DateTimeOffset issuedAt, DateTimeOffset refreshAfter, DateTimeOffset offlineGraceNotAfter, DateTimeOffset expiresAt, DateTimeOffset subscriptionNotAfter, DateTimeOffset serverTime, ManagerSigningKey signingKey, ManagerKeyManifest manifest, out string? error)
    {
        // Equality is allowed: a lease may be issued at exactly its own server_time.
        if (issuedAt > serverTime)
        {
            error = "Lease issued_at is after its own server_time.";
            return false;
        }

        // Together these checks require issued_at < offline_grace_not_after < expires_at <=
        // subscription_not_after, with refresh_after <= offline_grace_not_after. For example,
        // issued 10:00, refresh 11:00, grace 12:00, expires 13:00 and subscription 13:00 are all
        // accepted.
        if (issuedAt >= offlineGraceNotAfter)
        {
            error = "Lease issued_at is at or after offline_grace_not_after.";
            return false;
        }

        if (offlineGraceNotAfter >= expiresAt)
        {
            error = "Lease offline_grace_not_after is at or after expires_at.";
            return false;
        }

        // refresh_after may equal offline_grace_not_after, but it is not compared with issued_at
        // at all.
        if (refreshAfter > offlineGraceNotAfter)
        {
            error = "Lease refresh_after is after offline_grace_not_after.";
            return false;
        }

        // Equality is accepted: the lease may end exactly when the subscription period does.
        if (expiresAt > subscriptionNotAfter)
        {
            error = "Lease expires_at is after subscription_not_after.";
            return false;
        }

        // A signing key must never authorise a lease whose own deadline would
        // outlive it, even if everything else in the manifest and the lease
        // is in order (manager protocol §3.10.12).
        if (expiresAt > signingKey.NotAfter)
        {
            error = $"Lease expires_at is after the not_after of signing key \"{signingKey.KeyId}\", " +
                "so it would outlive the key that authorised it.";
            return false;
        }

        // Manifest binding: the lease's own deadline may never outlast the
        // manifest that authorises it either (§3.10.12).
        if (expiresAt > manifest.NotAfter)
        {
            error = "Lease expires_at is after the not_after of the key manifest that authorised it.";
            return false;
        }

        error = null;
        return true;
    }
}
