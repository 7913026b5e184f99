using BelteRia.Domain.Security;
using BelteRia.Licensing.Protocol;

using Microsoft.Extensions.Logging;

using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace BelteRia.Infrastructure.Licensing;

/// <summary>
/// The installation's ed25519 identity. The private key never leaves this process
/// in the clear: it is generated, protected at rest by the secret protector, unprotected
/// once at start-up, and handed to the licensing client as a signing service only.
/// Nothing here has a getter that would return the key's bytes.
/// </summary>
/// <remarks>
/// This sits in Infrastructure rather than in the Licensing project, where the
/// interface is declared, because it needs the identity store and the secret
/// protector. It uses BouncyCastle directly for the ed25519 key and the signature.
/// </remarks>
public sealed class Ed25519InstallationSigningKey : IInstallationSigningKey
{
    private readonly IInstallationIdentityStore store;
    private readonly ISecretProtector protector;
    private readonly TimeProvider time;
    private readonly ILogger<Ed25519InstallationSigningKey> logger;

    private string? installationId;
    private byte[]? publicKey;
    private Ed25519PrivateKeyParameters? privateKey;

    /// <summary>Creates the key holder over its store and protector.</summary>
    public Ed25519InstallationSigningKey(
        IInstallationIdentityStore store,
        ISecretProtector protector,
        TimeProvider time,
        ILogger<Ed25519InstallationSigningKey> logger)
    {
        this.store = store;
        this.protector = protector;
        this.time = time;
        this.logger = logger;
    }

    /// <summary>The installation id derived from this installation's public key.</summary>
    public string InstallationId => installationId
        ?? throw new InvalidOperationException("Ed25519InstallationSigningKey was used before InitializeAsync ran.");

    /// <summary>The 32-byte ed25519 public key.</summary>
    public ReadOnlyMemory<byte> PublicKey => publicKey
        ?? throw new InvalidOperationException("Ed25519InstallationSigningKey was used before InitializeAsync ran.");

    /// <summary>
    /// Loads the identity this machine generated on an earlier run, or, on the first
    /// run, generates one and saves it.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var identity = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        // A missing identity is treated as a first run. Any other stored identity is loaded and
        // never regenerated, because a new key would change the installation id.
        if (identity is null)
        {
            identity = await GenerateAsync(cancellationToken).ConfigureAwait(false);
            logger.LogInformation(
                "Installation signing key generated. Installation id {InstallationId}.",
                identity.InstallationId);
        }
        else
        {
            // A stored identity can carry an id that no longer derives from its key. It is
            // repaired and saved before use, so licence requests never pair the key with a
            // mismatched id.
            identity = await CorrectDerivedIdIfNeededAsync(identity, cancellationToken).ConfigureAwait(false);
            logger.LogInformation(
                "Installation signing key loaded. Installation id {InstallationId}, generated {CreatedAtUtc}.",
                identity.InstallationId,
                identity.CreatedAtUtc);
        }

        // The private key is unprotected only after the stored id has been checked and, if needed,
        // corrected, so the fields set below always hold an id that derives from the stored public
        // key.
        var raw = protector.Unprotect(identity.ProtectedPrivateKey);
        // The raw key bytes are cleared in the finally block, so they are wiped even when building
        // the key parameters throws.
        try
        {
            installationId = identity.InstallationId;
            // This copies the public key into a private array, so the PublicKey property does not
            // expose the identity record's buffer.
            publicKey = identity.PublicKey.ToArray();
            privateKey = new Ed25519PrivateKeyParameters(raw, 0);
        }
        finally
        {
            Array.Clear(raw);
        }
    }

    /// <summary>The ed25519 signature over the message, with no pre-hashing.</summary>
    public byte[] Sign(ReadOnlySpan<byte> message)
    {
        // Signing needs the private key, which exists only after InitializeAsync has completed.
        if (privateKey is null)
        {
            throw new InvalidOperationException(
                "Ed25519InstallationSigningKey was used before InitializeAsync ran.");
        }

        // A new signer is built for every call, so concurrent Sign calls share no signer state.
        var signer = new Ed25519Signer();
        signer.Init(forSigning: true, privateKey);
        // An empty message is still signed: the update step is skipped, but a signature over zero
        // bytes is produced.
        if (!message.IsEmpty)
        {
            signer.BlockUpdate(message);
        }

        return signer.GenerateSignature();
    }

    /// <summary>
    /// Repairs a stored installation id that does not match this installation's public key.
    /// The key pair is untouched: only the derived identifier changes, to the value
    /// derived from that key, and the corrected identity is saved.
    /// </summary>
    private async Task<InstallationIdentity> CorrectDerivedIdIfNeededAsync(
        InstallationIdentity identity, CancellationToken cancellationToken)
    {
        var derived = BelteRia.Licensing.Protocol.InstallationId.Derive(identity.PublicKey.Span);
        // The comparison is ordinal, so an id that differs only in letter case still counts as a
        // mismatch and is rewritten.
        if (string.Equals(derived, identity.InstallationId, StringComparison.Ordinal))
        {
            return identity;
        }

        logger.LogWarning(
            "The stored installation id {Stored} does not derive from this installation's public key; correcting it to {Derived}. "
            + "The key itself is untouched: only the derived identifier changes, to the value section 4.1 requires for that key.",
            identity.InstallationId,
            derived);

        // Only the id is replaced. The public key, the protected private key and the creation time
        // stay as stored.
        var corrected = identity with { InstallationId = derived };
        // The corrected identity is saved, so later starts load the matching id and skip this
        // repair.
        await store.SaveAsync(corrected, cancellationToken).ConfigureAwait(false);
        return corrected;
    }

    private async Task<InstallationIdentity> GenerateAsync(CancellationToken cancellationToken)
    {
        // Key material comes from BouncyCastle's cryptographic random source.
        var random = new SecureRandom();
        var generator = new Ed25519PrivateKeyParameters(random);
        var publicKeyParameters = generator.GeneratePublicKey();

        // The encoded private key exists unprotected only between this line and the Array.Clear in
        // the finally block, which wipes it even when Protect throws.
        var raw = generator.GetEncoded();
        string protectedKey;
        try
        {
            protectedKey = protector.Protect(raw);
        }
        finally
        {
            Array.Clear(raw);
        }

        var publicKeyBytes = publicKeyParameters.GetEncoded();
        // The id is derived from the same public key bytes that are stored, so a freshly generated
        // identity never needs the repair done at load time.
        var identity = new InstallationIdentity(
            BelteRia.Licensing.Protocol.InstallationId.Derive(publicKeyBytes),
            publicKeyBytes,
            protectedKey,
            time.GetUtcNow());

        // The identity is saved before the caller uses it. A failed save throws here, before any
        // field is set, so the object never holds a key that was not persisted.
        await store.SaveAsync(identity, cancellationToken).ConfigureAwait(false);
        return identity;
    }
}
