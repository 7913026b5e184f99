/*
 * Runs one activation attempt and, when the manager grants it, stores the first signed lease. It
 * refreshes the key manifest first and then reloads persisted state, so it can use a manifest that
 * was only just accepted. It builds and signs a POST carrying the activation code and
 * caller-captured telemetry, sends it, and lets the classifier sort the reply. An applied reply is
 * verified against a key from the manifest before the lease, clock state and renewal schedule are
 * saved. A definitive refusal is saved as sticky. Every other failure saves nothing and reports
 * status from the state as it was.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BelteRia.Licensing.Cbor;
using BelteRia.Licensing.Persistence;
using BelteRia.Licensing.Protocol;
using BelteRia.Licensing.Time;

namespace BelteRia.Licensing.State;

/// <summary>The in-app activation request (contract §7): one attempt at obtaining the first signed lease.</summary>
public sealed class LicensingActivationCycle
{
    /// <summary>
    /// This one string is both the request target and the path the request signature covers, so the
    /// two always agree.
    /// </summary>
    public const string Path = "/v1/activations";
    private readonly IManagerHttpTransport transport;
    private readonly ILicensingStateStore store;
    private readonly LicensingManifestCycle manifests;
    private readonly LicensingClock clock;
    private readonly LicensingEnvironment environment;
    private readonly IInstallationSigningKey signingKey;
    private readonly string installationId;
    private readonly SemanticVersion productVersion;
    private readonly IRenewalTelemetryProvider telemetryProvider;
    private readonly TimeProvider wallClock;
    private readonly IJitterSource jitter;

    /// <see cref="LicensingRenewalCycle"/> for why telemetry is a caller-supplied provider and not something the SDK gathers itself.
    public LicensingActivationCycle(IManagerHttpTransport transport, ILicensingStateStore store, LicensingManifestCycle manifests,
        LicensingClock clock, LicensingEnvironment environment, IInstallationSigningKey signingKey, string installationId,
        SemanticVersion productVersion, IRenewalTelemetryProvider telemetryProvider, TimeProvider wallClock, IJitterSource jitter)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(manifests);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(signingKey);
        ArgumentException.ThrowIfNullOrEmpty(installationId);
        ArgumentNullException.ThrowIfNull(productVersion);
        ArgumentNullException.ThrowIfNull(telemetryProvider);
        ArgumentNullException.ThrowIfNull(wallClock);
        ArgumentNullException.ThrowIfNull(jitter);
        this.transport = transport;
        this.store = store;
        this.manifests = manifests;
        this.clock = clock;
        this.environment = environment;
        this.signingKey = signingKey;
        this.installationId = installationId;
        this.productVersion = productVersion;
        this.telemetryProvider = telemetryProvider;
        this.wallClock = wallClock;
        this.jitter = jitter;
    }

    /// <summary>
    /// Rejects a blank activation code up front. Transport failures and refusals come back as a
    /// result rather than an exception, but an outcome type with no case below throws.
    /// </summary>
    public async Task<ActivationCycleResult> ActivateAsync(string activationCode, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(activationCode);

        // Not forced, so this only contacts the manager when no valid manifest is persisted or it
        // is within the refresh lead of expiring. State is loaded after this call because the call
        // may save a new manifest.
        ManifestCycleResult manifestResult = await manifests.RunAsync(false, cancellationToken).ConfigureAwait(false);
        LicensingState state = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        // One clock reading serves manifest validity, the response context and every status
        // evaluation on the failure paths.
        EffectiveTime now = clock.Read();
        string? diagnostic = null;

        string? manifestPayload = state.Manifest.AcceptedPayloadBase64Url;
        // When the payload is null, the short-circuit leaves diagnostic null. The message then
        // falls back to the manifest cycle's diagnostic, and after that to "none is persisted."
        if (manifestPayload is null || !ManagerKeyManifest.FromPersisted(manifestPayload, environment.Product, now.Instant, state.Manifest, out var manifest, out diagnostic))
            return Refused(state, now, "Cannot activate without a usable key manifest: " + (diagnostic ?? manifestResult.Diagnostic ?? "none is persisted."));

        RenewalTelemetry telemetry = await telemetryProvider.CaptureAsync(cancellationToken).ConfigureAwait(false);

        byte[] body = ActivationRequest.Build(activationCode, signingKey.PublicKey, installationId, telemetry.Evidence,
            telemetry.IntegrityMeasurementHex, telemetry.Hostname, productVersion);
        byte[] nonce = InstallationNonce.Generate();
        // The signature is stamped with wall-clock time, not the effective licensing time, and has
        // no query string.
        SignedRequestHeaders headers = RequestSigner.Sign("POST", Path, null, body, installationId, signingKey, wallClock.GetUtcNow(), nonce);

        ManagerHttpResponse response;
        // Only these three exception types become a refusal; any other exception propagates. A
        // cancellation that surfaces as TaskCanceledException is also reported as a transport
        // failure.
        try
        {
            response = await transport.SendAsync(System.Net.Http.HttpMethod.Post, new Uri(environment.ManagerBaseUrl, Path), headers, body, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is System.Net.Http.HttpRequestException or TaskCanceledException or System.IO.IOException)
        {
            return Refused(state, now, "Transport failure: " + exception.Message);
        }

        // Binds the reply to this request's nonce, to the manifest and to the moment the attempt
        // was made, so the classifier judges the reply against this exact request.
        var context = new ManagerResponseContext(environment, manifest, headers.Nonce, now.Instant);
        ManagerResponseOutcome outcome = ManagerResponseClassifier.Classify(response.StatusCode, response.RetryAfter, response.Body, context);

        switch (outcome)
        {
            case ManagerResponseOutcome.Applied applied:
                return await HandleAppliedAsync(state, manifest, applied, headers.Nonce, now, cancellationToken).ConfigureAwait(false);

            case ManagerResponseOutcome.DefinitiveRefusal refusal:
                return await HandleRefusalAsync(state, now, refusal, cancellationToken).ConfigureAwait(false);

            case ManagerResponseOutcome.RequestNeedsCorrection correction:
                // Correction and transient outcomes persist nothing, so a later attempt starts
                // from the same state.
                return Refused(state, now, $"Request needs correction ({correction.Reason}).");

            case ManagerResponseOutcome.Transient transient:
                return Refused(state, now, $"Transient: {transient.Explanation}");

            default:
                throw new InvalidOperationException($"Unhandled {nameof(ManagerResponseOutcome)}: {outcome.GetType()}.");
        }
    }

    /// <summary>
    /// The chain stops at the first failing step, and that step's message is left in diagnostic.
    /// The signing key must resolve for a new envelope at the effective time before the payload is
    /// decoded as canonical CBOR and read as an activation result.
    /// </summary>
    private async Task<ActivationCycleResult> HandleAppliedAsync(LicensingState state, ManagerKeyManifest manifest, ManagerResponseOutcome.Applied applied, string expectedNonce, EffectiveTime effectiveTime, CancellationToken cancellationToken)
    {
        string? diagnostic = null;
        ActivationResult? activation = null;
        bool usable = manifest.TryResolveForNewEnvelope(applied.Envelope.KeyId, effectiveTime.Instant, out ManagerSigningKey key, out diagnostic)
            && CanonicalCbor.TryDecode(applied.Envelope.Payload, out CborValue value, out diagnostic)
            && value is CborValue.Map map
            && ActivationResult.TryRead(map, new LeaseAcceptanceContext(environment, manifest, installationId, expectedNonce, productVersion, 0, effectiveTime.Instant), key,
                applied.Envelope.PayloadBase64Url, out activation, out diagnostic);

        // Nothing is saved here, even though the manager reported the request as applied.
        if (!usable)
            return Refused(state, effectiveTime, "The activation response did not yield a usable result: " + diagnostic);

        // Recorded before clock.State is copied into the saved state and before clock.Read below,
        // so both include the authenticated server time.
        clock.RecordAuthenticatedServerTime(activation!.ServerTime);

        // contract §12.2: a freshly written lease's refresh firing time
        RenewalScheduleState renewal = RenewalSchedule.ScheduleNormalRenewal(activation.Lease.RefreshAfter, jitter);

        // A fresh lease clears deactivation and any earlier sticky refusal, so the evaluation
        // below sees neither.
        LicensingState updated = state with
        {
            LeasePayloadBase64Url = activation.Lease.PayloadBase64Url,
            LeaseSigningKeyId = activation.Lease.SigningKeyId,
            Clock = clock.State,
            Renewal = renewal,
            IsDeactivated = false,
            StickyRefusal = null,
        };
        await store.SaveAsync(updated, cancellationToken).ConfigureAwait(false);

        // Uses a new clock reading rather than effectiveTime, so the status reflects the server
        // time just recorded.
        LicenseStatus status = LicenseStateMachine.Evaluate(activation.Lease, clock.Read(), null, false);
        return new ActivationCycleResult(true, status, activation.Installation.AllocatedConcurrentUsers, null);
    }

    /// <summary>
    /// Stores the refusal as sticky so later evaluations keep reporting it, and saves clock state
    /// alongside it. The deactivation flag is passed through unchanged.
    /// </summary>
    private async Task<ActivationCycleResult> HandleRefusalAsync(LicensingState state, EffectiveTime effectiveTime, ManagerResponseOutcome.DefinitiveRefusal refusal, CancellationToken cancellationToken)
    {
        LicensingState updated = state with { Clock = clock.State, StickyRefusal = refusal.Refusal };
        await store.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
        LicenseStatus status = LicenseStateMachine.Evaluate(null, effectiveTime, refusal.Refusal, state.IsDeactivated);
        return new ActivationCycleResult(false, status, null, $"Activation refused ({refusal.Refusal.RawReason}).");
    }

    /// <summary>
    /// Static and persists nothing: status comes from whatever sticky refusal and deactivation flag
    /// are already stored.
    /// </summary>
    private static ActivationCycleResult Refused(LicensingState state, EffectiveTime effectiveTime, string diagnostic)
    {
        LicenseStatus status = LicenseStateMachine.Evaluate(null, effectiveTime, state.StickyRefusal, state.IsDeactivated);
        return new ActivationCycleResult(false, status, null, diagnostic);
    }
}
