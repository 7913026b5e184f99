using System.Text;
using BelteRia.Licensing.Persistence;
using BelteRia.Licensing.Protocol;
using BelteRia.Licensing.State;

namespace BelteRia.Tests.Licensing;

/// <summary>The cycles against a manager that refuses or cannot be reached: nothing is ever accepted or saved.</summary>
public sealed class LicensingCycleTests
{
    /// <summary>
    /// Sixty-four bytes is the Ed25519 signature size, so the envelope parses and fails only at
    /// verification.
    /// </summary>
    private static readonly string BogusSignature = StrictBase64Url.Encode(new byte[64]);

    /// <summary>
    /// Each case gives either a response or a transport exception, plus a substring the diagnostic
    /// must contain.
    /// </summary>
    public static TheoryData<ManagerHttpResponse?, Exception?, string> UnusableManifestAnswers => new()
    {
        { new ManagerHttpResponse(503, null, null), null, "The manager answered 503 for the key manifest." },
        { new ManagerHttpResponse(403, null, Encoding.UTF8.GetBytes("{\"error\":\"forbidden\"}")), null, "The manager answered 403 for the key manifest." },
        { new ManagerHttpResponse(200, null, null), null, "The manager answered 200 with no body for the key manifest." },
        { new ManagerHttpResponse(200, null, Envelope("x")), null, "but this build only trusts the root key" },
        { new ManagerHttpResponse(200, null, Envelope(LicensingEnvironment.Production.RootKeyId)), null, "signature does not verify against the embedded root public key" },
        { null, new HttpRequestException("Name or service not known"), "Transport failure fetching the key manifest: Name or service not known" },
    };

    [Theory]
    [MemberData(nameof(UnusableManifestAnswers))]
    public async Task ManifestRefreshThatFailsSavesNothing(ManagerHttpResponse? answer, Exception? failure, string diagnostic)
    {
        var rig = new LicensingRig(new ScriptedTransport(answer, failure));

        // With no manifest stored, even a non-forced refresh goes to the network.
        var result = await rig.Manifests.RunAsync(force: false, default);

        Assert.True(result.AttemptedNetworkCall);
        Assert.False(result.Accepted);
        Assert.Null(result.KeysetEpoch);
        Assert.Contains(diagnostic, result.Diagnostic);
        var request = Assert.Single(rig.Transport.Requests);
        // The manifest fetch is a plain GET with no signed headers and no body.
        Assert.Equal((HttpMethod.Get, "https://lic.vendor.example/v1/key-manifest", null, 0),
            (request.Method, request.Uri.AbsoluteUri, request.Headers, request.Body.Length));
        Assert.Equal(0, rig.Store.Saves);
    }

    public static TheoryData<ManagerHttpResponse?, Exception?, string> ManifestFailuresBeforeActivation => new()
    {
        { new ManagerHttpResponse(200, null, Envelope(LicensingEnvironment.Production.RootKeyId)), null, "signature does not verify against the embedded root public key" },
        { null, new HttpRequestException("Name or service not known"), "Transport failure fetching the key manifest: Name or service not known" },
    };

    [Theory]
    [MemberData(nameof(ManifestFailuresBeforeActivation))]
    public async Task ActivationWithoutAManifestStopsBeforeItsPost(ManagerHttpResponse? answer, Exception? failure, string diagnostic)
    {
        var rig = new LicensingRig(new ScriptedTransport(answer, failure));

        // Activation fetches the manifest first. When that fails, it stops before the activation
        // POST and before capturing telemetry.
        var result = await rig.Activation.ActivateAsync("CODE-1234", default);

        Assert.False(result.Activated);
        Assert.Equal((LicenseState.NotActivated, false), (result.Status.State, result.Status.AdmitsNewSessions));
        Assert.StartsWith("Cannot activate without a usable key manifest: ", result.Diagnostic);
        Assert.Contains(diagnostic, result.Diagnostic);
        Assert.Equal(HttpMethod.Get, Assert.Single(rig.Transport.Requests).Method);
        Assert.Equal(0, rig.Telemetry.Captures);
        Assert.Equal(0, rig.Store.Saves);
    }

    [Fact]
    public async Task RenewalWithoutAManifestNeitherSendsNorSaves()
    {
        // Renewal with no manifest sends nothing at all, not even a manifest fetch.
        var rig = new LicensingRig(new ScriptedTransport(null, new HttpRequestException("unreachable")));

        var result = await rig.Renewal.RunAsync(default);

        Assert.False(result.AttemptedNetworkCall);
        Assert.Equal(LicenseState.NotActivated, result.Status.State);
        Assert.Empty(rig.Transport.Requests);
        Assert.Equal(0, rig.Store.Saves);
    }

    [Theory]
    [InlineData(null, false, LicenseState.NotActivated)]
    [InlineData(LicenseOverrideKind.Suspended, false, LicenseState.Suspended)]
    [InlineData(LicenseOverrideKind.Revoked, false, LicenseState.Revoked)]
    [InlineData(LicenseOverrideKind.Expired, false, LicenseState.Expired)]
    [InlineData(LicenseOverrideKind.UpdateRequired, false, LicenseState.UpdateRequired)]
    [InlineData(LicenseOverrideKind.Unknown, false, LicenseState.NotActivated)]
    [InlineData(LicenseOverrideKind.Suspended, true, LicenseState.Deactivated)]
    public async Task StatusComesFromStoredStateWithoutANetworkCall(LicenseOverrideKind? sticky, bool deactivated, LicenseState expected)
    {
        // Unknown reads as NotActivated. Deactivation wins over a sticky Suspended.
        var state = LicensingState.Initial with
        {
            StickyRefusal = sticky is { } kind ? new SignedRefusalOverride(kind, "reason_x") : null,
            IsDeactivated = deactivated,
        };
        var rig = new LicensingRig(new ScriptedTransport(null, new HttpRequestException("unreachable")), state);

        var status = await rig.Renewal.GetStatusAsync(default);

        Assert.Equal(expected, status.State);
        Assert.False(status.AdmitsNewSessions);
        // The manager's reason passes through only when a refusal is stored.
        Assert.Equal(sticky is null ? null : "reason_x", status.ManagerReason);
        Assert.Null(status.AllocatedConcurrentUsers);
        Assert.Equal(LicensingRig.Now, status.EffectiveTime);
        Assert.Empty(rig.Transport.Requests);
        Assert.Equal(0, rig.Store.Saves);
    }

    [Fact]
    public async Task AnUnusableStoredManifestIsReportedAndNeverSentFrom()
    {
        // One CBOR unsigned integer: well-formed, but not a manifest.
        var state = LicensingState.Initial with
        {
            Manifest = KeyManifestState.None with { AcceptedPayloadBase64Url = StrictBase64Url.Encode([0x01]) },
        };
        // The transport would answer 503, but it must never be called.
        var rig = new LicensingRig(new ScriptedTransport(new ManagerHttpResponse(503, null, null)), state);

        var result = await rig.Renewal.RunAsync(default);

        Assert.False(result.AttemptedNetworkCall);
        Assert.Equal("Persisted key manifest is unusable: Key manifest payload is not a CBOR map.", result.Diagnostic);
        Assert.Empty(rig.Transport.Requests);
        Assert.Equal(0, rig.Store.Saves);
    }

    /// <summary>
    /// Only key_id varies. The payload and the bogus signature stay fixed.
    /// </summary>
    private static byte[] Envelope(string keyId) => Encoding.UTF8.GetBytes(
        $"{{\"payload\":\"oA\",\"key_id\":\"{keyId}\",\"alg\":\"ed25519\",\"signature\":\"{BogusSignature}\"}}");
}
