using BelteRia.Licensing.Protocol;
using BelteRia.Licensing.State;
using BelteRia.Licensing.Time;

namespace BelteRia.Licensing.Persistence;

/// <summary>
/// The full device-local licensing state snapshot persisted between app launches.
/// Every field is a value type, a string, or a record that holds the same, so reassembling a
/// <see cref="LicensingState"/> from a deserialized snapshot yields a structurally equal
/// value.
/// </summary>
/// <remarks>
/// <para>
/// This carries the durable state the transition functions consume and produce:
/// the cached signed manifest, the cached lease and its signing key id, the authenticated
/// clock, the renewal schedule, the reported deactivation status, the reported counter,
/// and the sticky refusal override.
/// </para>
/// <para>
/// The lease is held as a Base64url <c>string</c> over the exact signed-payload bytes rather
/// than as a pre-parsed value, so the bytes that were signed are the ones persisted and
/// re-verified, and the record has no byte-array members to alias.
/// </para>
/// </remarks>
public sealed record LicensingState(
    KeyManifestState Manifest,
    string? LeasePayloadBase64Url,
    string? LeaseSigningKeyId,
    AuthenticatedTimeState Clock,
    BelteRia.Licensing.Time.RenewalScheduleState Renewal,
    bool IsDeactivated,
    ulong ReportedCounter,
    SignedRefusalOverride? StickyRefusal)
{
    /// <summary>
    /// The state for a device that has never launched (no persisted file): no manifest, no
    /// lease, no authenticated clock, the initial renewal schedule, not deactivated,
    /// counter 0, and no sticky refusal latched.
    /// </summary>
    public static LicensingState Initial { get; } = new(
        Manifest: KeyManifestState.None,
        LeasePayloadBase64Url: null,
        LeaseSigningKeyId: null,
        Clock: AuthenticatedTimeState.None,
        Renewal: BelteRia.Licensing.Time.RenewalScheduleState.Initial,
        IsDeactivated: false,
        ReportedCounter: 0,
        StickyRefusal: null);
}
