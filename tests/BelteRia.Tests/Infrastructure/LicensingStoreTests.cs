/*
 * Extends StoreRoundTripTests and shares its database and fixed clock. The licensing state store
 * must hand back LicensingState.Initial when nothing is saved, and store every field, with the
 * observed revoked key set replaced on each save rather than merged. The installation signing key
 * must create its identity once, sign data that verifies, and restore a tampered installation id
 * from its public key.
 */
using BelteRia.Infrastructure.Licensing;
using BelteRia.Licensing.Persistence;
using BelteRia.Licensing.Protocol;
using BelteRia.Licensing.State;
using BelteRia.Licensing.Time;
using Microsoft.Extensions.Logging.Abstractions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace BelteRia.Tests.Infrastructure;

/// <summary>The licensing stores, over the same fixture as the other round trips.</summary>
public sealed partial class StoreRoundTripTests
{
    [Fact]
    public async Task Licensing_state_round_trips_and_the_revoked_keys_follow_each_save()
    {
        var store = new SqliteLicensingStateStore(database, time, NullLogger<SqliteLicensingStateStore>.Instance);
        // Assert.Same shows an empty store returns the Initial instance itself, not an equal copy.
        Assert.Same(LicensingState.Initial, await store.LoadAsync());

        var state = LicensingState.Initial with
        {
            Manifest = KeyManifestState.None with { KeyIdsObservedRevoked = new HashSet<string> { "k1", "k2" } },
            Clock = new AuthenticatedTimeState(Now.AddDays(-1), Now),
            Renewal = new RenewalScheduleState(3, Now.AddMinutes(4)),
            ReportedCounter = 42,
            StickyRefusal = new SignedRefusalOverride(LicenseOverrideKind.Revoked, "installation_revoked"),
        };
        await store.SaveAsync(state);
        // The second set shares only k2, so reading k2 and k3 back shows k1 was dropped; Order()
        // is needed because a set has no fixed order.
        await store.SaveAsync(state with { Manifest = KeyManifestState.None with { KeyIdsObservedRevoked = new HashSet<string> { "k2", "k3" } } });

        var loaded = await new SqliteLicensingStateStore(database, time, NullLogger<SqliteLicensingStateStore>.Instance).LoadAsync();
        Assert.Equal(["k2", "k3"], loaded.Manifest.KeyIdsObservedRevoked.Order());
        // The loaded manifest is swapped in because its set would compare by reference, leaving
        // record equality to check every other field.
        Assert.Equal(state with { Manifest = loaded.Manifest }, loaded);
    }

    [Fact]
    public async Task The_installation_identity_is_generated_once_and_a_mismatched_id_is_repaired()
    {
        var protector = new AesGcmTestProtector();
        var store = new SqliteInstallationIdentityStore(database);
        // Each key gets its own store instance, so InitializeAsync reads only what the database
        // holds.
        Ed25519InstallationSigningKey NewKey() =>
            new(new SqliteInstallationIdentityStore(database), protector, time, NullLogger<Ed25519InstallationSigningKey>.Instance);

        Assert.Null(await store.LoadAsync());
        var first = NewKey();
        await first.InitializeAsync();
        Assert.Equal(InstallationId.Derive(first.PublicKey.Span), first.InstallationId);

        var stored = await store.LoadAsync();
        // A wrong id is written over the stored one; the second key must see it no longer derives
        // from the public key and write the right one back.
        await store.SaveAsync(stored! with { InstallationId = "aaaaaaaaaaaaaaaaaaaaaaaaaa" });
        var second = NewKey();
        await second.InitializeAsync();

        Assert.Equal(first.InstallationId, second.InstallationId);
        Assert.Equal(first.InstallationId, (await store.LoadAsync())!.InstallationId);
        // Verification uses BouncyCastle's Ed25519 signer with the public key from the second
        // instance, over the same three bytes that were signed.
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(second.PublicKey.ToArray()));
        verifier.BlockUpdate([1, 2, 3], 0, 3);
        Assert.True(verifier.VerifySignature(second.Sign([1, 2, 3])));
    }
}
