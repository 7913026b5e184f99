using BelteRia.Licensing.Persistence;
using BelteRia.Licensing.Protocol;
using BelteRia.Licensing.State;
using BelteRia.Licensing.Time;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace BelteRia.Tests.Licensing;

/// <summary>A manager that answers every request with one response, or throws one exception.</summary>
internal sealed class ScriptedTransport(ManagerHttpResponse? answer, Exception? failure = null) : IManagerHttpTransport
{
    /// <summary>
    /// Every call is recorded. The body is copied with ToArray so later changes to the caller's
    /// buffer do not alter the record.
    /// </summary>
    public List<(HttpMethod Method, Uri Uri, SignedRequestHeaders? Headers, byte[] Body)> Requests { get; } = [];

    public Task<ManagerHttpResponse> SendAsync(HttpMethod method, Uri uri, SignedRequestHeaders? headers, ReadOnlyMemory<byte> body, CancellationToken cancellationToken)
    {
        Requests.Add((method, uri, headers, body.ToArray()));
        // A failure takes precedence over the answer. When there is no failure, an answer was
        // supplied.
        return failure is null ? Task.FromResult(answer!) : Task.FromException<ManagerHttpResponse>(failure);
    }
}

internal sealed class InMemoryStateStore(LicensingState state) : ILicensingStateStore
{
    public LicensingState State { get; private set; } = state;

    /// <summary>
    /// This counts saves so tests can assert that nothing was persisted.
    /// </summary>
    public int Saves { get; private set; }

    public Task<LicensingState> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(State);

    public Task SaveAsync(LicensingState state, CancellationToken cancellationToken = default)
    {
        State = state;
        Saves++;
        return Task.CompletedTask;
    }
}

/// <summary>
/// A constant ratio makes every jittered schedule deterministic.
/// </summary>
internal sealed class FixedJitter(double ratio) : IJitterSource
{
    public double NextRatio() => ratio;
}

internal sealed class ManualMonotonicClock : IMonotonicClock
{
    public TimeSpan Elapsed { get; set; }
}

internal sealed class ManualTime(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;

    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>An Ed25519 key generated for the test, used only to sign outgoing requests.</summary>
internal sealed class TestRequestKey : IInstallationSigningKey
{
    /// <summary>
    /// A new key is generated per instance, so no two rigs share an installation identity.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters privateKey = new(new SecureRandom());

    public ReadOnlyMemory<byte> PublicKey => privateKey.GeneratePublicKey().GetEncoded();

    public byte[] Sign(ReadOnlySpan<byte> message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, privateKey);
        signer.BlockUpdate(message);
        return signer.GenerateSignature();
    }
}

internal sealed class CountingTelemetry : IRenewalTelemetryProvider
{
    public int Captures { get; private set; }

    public Task<RenewalTelemetry> CaptureAsync(CancellationToken cancellationToken)
    {
        Captures++;
        // These are constant values. The tests only count captures.
        return Task.FromResult(new RenewalTelemetry(1, 1, new string('a', 64), PlatformEvidence.Unavailable, "host"));
    }
}

/// <summary>The three cycles wired over the fakes, as the service wires them over the real parts.</summary>
internal sealed class LicensingRig
{
    public static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    public LicensingRig(ScriptedTransport transport, LicensingState? state = null)
    {
        Transport = transport;
        Store = new InMemoryStateStore(state ?? LicensingState.Initial);
        var wall = new ManualTime(Now);
        // The clock starts from the time marks persisted in the given state.
        var clock = new LicensingClock(wall, new ManualMonotonicClock(), Store.State.Clock);
        var environment = LicensingEnvironment.Production;
        var key = new TestRequestKey();
        // The installation id is derived from the same key that signs the requests.
        var installationId = InstallationId.Derive(key.PublicKey.Span);
        // The parse result is ignored because "1.4.0" is a valid version.
        SemanticVersion.TryParse("1.4.0", out var version, out _);
        Manifests = new LicensingManifestCycle(transport, Store, environment, clock);
        Activation = new LicensingActivationCycle(transport, Store, Manifests, clock, environment, key, installationId,
            version!, Telemetry, wall, new FixedJitter(0));
        Renewal = new LicensingRenewalCycle(transport, Store, clock, environment, key, installationId, version!, Telemetry,
            wall, new FixedJitter(0));
    }

    public ScriptedTransport Transport { get; }

    public InMemoryStateStore Store { get; }

    public CountingTelemetry Telemetry { get; } = new();

    public LicensingManifestCycle Manifests { get; }

    public LicensingActivationCycle Activation { get; }

    public LicensingRenewalCycle Renewal { get; }
}
