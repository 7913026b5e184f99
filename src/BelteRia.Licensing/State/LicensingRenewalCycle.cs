using System.Net.Http;
using BelteRia.Licensing.Cbor;
using BelteRia.Licensing.Persistence;
using BelteRia.Licensing.Protocol;
using BelteRia.Licensing.Time;

namespace BelteRia.Licensing.State;

/// <summary>
/// One invocation of the on-demand renewal cycle: reconstruct state from persistence, decide whether
/// renewal is due, and attempt at most one renewal request.
///
/// <para>
/// <b>Lifecycle.</b> Each invocation reads the effective clock and rebuilds the key manifest and the current
/// lease from the persisted <see cref="LicensingState"/>, runs to one terminal state, persists when a request
/// was sent, and returns. The caller decides how often to invoke.
/// </para>
///
/// <para>
/// <b>What is deliberately out of scope.</b> Activation, deactivation, telemetry cache refresh,
/// deployment-mode re-inference after a renewal, and any background scheduling loop. This class is the
/// renewal cycle in isolation.
/// </para>
///
/// <para>
/// <b>No caching of in-flight work.</b> No task is memoized inside this class; keeping the same renewal
/// request from being issued from two places at once is the caller's concern.
/// </para>
/// </summary>
public sealed class LicensingRenewalCycle
(
    IManagerHttpTransport transport,
    ILicensingStateStore store,
    LicensingClock clock,
    LicensingEnvironment environment,
    IInstallationSigningKey signingKey,
    string installationId,
    SemanticVersion productVersion,
    IRenewalTelemetryProvider telemetryProvider,
    TimeProvider wallClock,
    IJitterSource jitter
)
{
    // Dependency surface for the renewal attempt. Everything here is supplied by the caller — no globals, no
    // static reads — so a test can drive the whole cycle deterministically (transport, clock, store, jitter).
    private readonly IManagerHttpTransport transport = transport ?? throw new ArgumentNullException(nameof(transport));
    private readonly ILicensingStateStore store = store ?? throw new ArgumentNullException(nameof(store));

    /// <summary>
    /// The effective clock shared with the caller. It is read at the start of each invocation and advanced
    /// with the authenticated server time of an accepted lease.
    /// </summary>
    private readonly LicensingClock clock = clock ?? throw new ArgumentNullException(nameof(clock));

    private readonly LicensingEnvironment environment
        = environment ?? throw new ArgumentNullException(nameof(environment));

    /// <summary>
    /// Signs outgoing renewal requests as this installation. <see cref="AttemptRenewalAsync"/> uses this to
    /// produce a fresh <see cref="SignedRequestHeaders"/> for every attempt.
    /// </summary>
    private readonly IInstallationSigningKey signingKey
        = signingKey ?? throw new ArgumentNullException(nameof(signingKey));

    /// <summary>
    /// This installation's public identifier. Part of the signed request context and the manager URL
    /// for renewal (<c>/v1/installations/{installationId}/leases</c>).
    /// </summary>
    private readonly string installationId = string.IsNullOrEmpty(installationId)
        ? throw (installationId is null
            ? new ArgumentNullException(nameof(installationId))
            : new ArgumentException("Installation ID must be non-empty.", nameof(installationId)))
        : installationId;

    private readonly SemanticVersion productVersion
        = productVersion ?? throw new ArgumentNullException(nameof(productVersion));

    /// <summary>
    /// Supplies the <c>telemetry</c> payload for the renewal request.
    /// </summary>
    private readonly IRenewalTelemetryProvider telemetryProvider
        = telemetryProvider ?? throw new ArgumentNullException(nameof(telemetryProvider));

    /// <summary>
    /// UNTRUSTED local clock, used only for the timestamp of the signed request. Every trust decision in
    /// this cycle reads <see cref="LicensingClock.Read"/> instead.
    /// </summary>
    private readonly TimeProvider wallClock = wallClock
        ?? throw new ArgumentNullException(nameof(wallClock));

    /// <summary>
    /// Jitter source for the renewal schedule, used both when scheduling the next normal renewal and when
    /// recording a failure backoff.
    /// </summary>
    private readonly IJitterSource jitter = jitter ?? throw new ArgumentNullException(nameof(jitter));

    /// <summary>
    /// Runs one renewal-cycle invocation and returns a <see cref="RenewalCycleResult"/>. When a request is
    /// sent, the outcome is persisted before returning; a normal unapplied-renewal outcome does not throw.
    /// </summary>
    public async Task<RenewalCycleResult> RunAsync(CancellationToken cancellationToken)
    {
        // --- Reconstruct effective time, manifest, and current lease from persistence. ----------------
        //
        // Every persisted document is re-validated on load rather than trusted because it was once valid.
        ReconstructedContext context = await ReconstructAsync(cancellationToken).ConfigureAwait(false);

        // This covers both a fresh install and a persisted manifest that failed to reconstruct;
        // the latter carries a diagnostic explaining why.
        if (context.Manifest is null)
        {
            // No manifest, so no accepted lease chain to verify against — there is nothing to do, but
            // still report the (clean/empty) status rather than throwing.
            return NotDue(context.State, context.EffectiveTime, context.CurrentLease, context.Diagnostic);
        }

        // Not-due invocations neither send nor save. Only the schedule in persisted state decides,
        // so how often the caller invokes does not change how often requests are sent.
        if (!context.State.Renewal.IsDue(context.EffectiveTime.Instant))
        {
            return NotDue(context.State, context.EffectiveTime, context.CurrentLease, context.Diagnostic);
        }

        // --- We need an authenticated "now" before we can build a renewal request. -------------------
        //
        // With no authenticated server time there is nothing trustworthy to send.
        if (clock.LastAuthenticatedServerTime is not { } lastServerTime)
        {
            // Here the status is evaluated with no lease, even if one was reconstructed, and
            // nothing is saved.
            return NotDue(
                context.State,
                context.EffectiveTime,
                lease: null,
                diagnostic: "No authenticated server time yet; activation has not completed.");
        }

        return await AttemptRenewalAsync(
            context.State,
            context.Manifest,
            context.CurrentLease,
            lastServerTime,
            context.EffectiveTime,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Evaluates the current <see cref="LicenseStatus"/> on demand, without sending a renewal request.
    /// </summary>
    public async Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        // This reconstructs and evaluates only; it never saves, advances the counter or touches
        // the schedule.
        ReconstructedContext context = await ReconstructAsync(cancellationToken).ConfigureAwait(false);
        return LicenseStateMachine.Evaluate(
            context.CurrentLease, context.EffectiveTime, context.State.StickyRefusal, context.State.IsDeactivated);
    }

    // --- The renewal attempt itself. ---------------------------------------------------------

    private async Task<RenewalCycleResult> AttemptRenewalAsync(
        LicensingState state,
        ManagerKeyManifest manifest,
        ManagerLease? currentLease,
        DateTimeOffset lastServerTime,
        EffectiveTime effectiveTime,
        CancellationToken cancellationToken)
    {
        // --- Monotonic reporting counter. -----------------------------------------------------
        //
        // The counter is advanced before sending and the request is built with the already-advanced value;
        // every outcome below persists it. A burned value costs nothing — the counter need only be strictly
        // increasing, not contiguous — whereas reusing a value after an ambiguous failure could be replayed.
        ulong reportedCounter = state.ReportedCounter + 1UL;

        // A fresh nonce for every attempt.
        byte[] requestBody = RenewalRequest.Build(
            await telemetryProvider.CaptureAsync(cancellationToken).ConfigureAwait(false),
            reportedCounter,
            lastServerTime,
            productVersion);
        // The nonce goes into the signed headers, and headers.Nonce is later passed as the
        // expected nonce for classifying the reply and accepting the lease. A reply can therefore
        // only be applied to the request that produced it, and reusing a nonce across attempts
        // would break that link.
        byte[] nonceBytes = InstallationNonce.Generate();

        // The same path string is signed and used to build the URI, so the signature covers
        // exactly the path that is sent.
        string requestPath = "/v1/installations/" + installationId + "/leases";
        // Only the signing timestamp comes from wallClock; trust checks on the reply use
        // effectiveTime.
        SignedRequestHeaders headers = RequestSigner.Sign(
            "POST",
            requestPath,
            query: null,
            requestBody,
            installationId,
            signingKey,
            wallClock.GetUtcNow(),
            nonceBytes);

        // --- Send; classify the result. --------------------------------------------------------
        ManagerHttpResponse response;
        try
        {
            response = await transport.SendAsync(
                HttpMethod.Post,
                new Uri(environment.ManagerBaseUrl, requestPath),
                headers,
                requestBody,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or IOException)
        {
            return await PersistTransientFailureAsync(
                state, effectiveTime, reportedCounter, retryAfter: null, currentLease,
                "Transport failure: " + exception.Message,
                cancellationToken).ConfigureAwait(false);
        }

        // Validation uses the instant read at the start of the invocation, not a fresh reading
        // after the network round trip.
        ManagerResponseContext responseContext = new ManagerResponseContext(
            environment, manifest, headers.Nonce, effectiveTime.Instant);

        ManagerResponseOutcome outcome = ManagerResponseClassifier.Classify(
            response.StatusCode, response.RetryAfter, response.Body, responseContext);

        switch (outcome)
        {
            case ManagerResponseOutcome.Applied applied:
                return await HandleAppliedAsync(
                    state, manifest, currentLease, applied, headers.Nonce, reportedCounter, effectiveTime, cancellationToken)
                    .ConfigureAwait(false);

            case ManagerResponseOutcome.RequestNeedsCorrection correction:
                return await HandleCorrectionAsync(
                    state, effectiveTime, reportedCounter, correction, currentLease, cancellationToken)
                    .ConfigureAwait(false);

            case ManagerResponseOutcome.DefinitiveRefusal refusal:
                return await HandleDefinitiveRefusalAsync(
                    state, effectiveTime, reportedCounter, refusal, currentLease, cancellationToken)
                    .ConfigureAwait(false);

            case ManagerResponseOutcome.Transient transient:
                return await PersistTransientFailureAsync(
                    state, effectiveTime, reportedCounter, transient.RetryAfter, currentLease,
                    "Transient: " + transient.Explanation, cancellationToken).ConfigureAwait(false);

            // Every outcome that reaches this switch has already had its counter advanced. This
            // throw therefore returns without saving, like unexpected transport exceptions.
            default:
                // A new outcome variant must be handled explicitly here rather than slipping into some
                // permissive fallback. An unhandled shape is a bug, not a recoverable runtime condition.
                throw new InvalidOperationException(
                    $"Unhandled {nameof(ManagerResponseOutcome)}: {outcome.GetType()}.");
        }
    }

    /// <summary>
    /// Handles a successful application result: decode and fully validate the lease envelope, fold its
    /// server time into the effective clock, advance the reporting counter, schedule the next normal
    /// renewal, and persist the new current lease.
    ///
    /// <para>
    /// A <c>200</c> envelope that fails to decode or to cross-reference as a lease (wrong signing key,
    /// unknown key ID, critical-field mismatch, etc.) surfaces as a recoverable transient condition rather
    /// than propagating an exception, so a half-formed success body cannot wedge the cycle.
    /// </para>
    /// </summary>
    private async Task<RenewalCycleResult> HandleAppliedAsync(
        LicensingState state,
        ManagerKeyManifest manifest,
        ManagerLease? currentLease,
        ManagerResponseOutcome.Applied applied,
        string expectedNonce,
        ulong reportedCounter,
        EffectiveTime effectiveTime,
        CancellationToken cancellationToken)
    {
        // --- Rehydrate and validate the applied envelope as a lease. ---------------------------
        string? leaseReason = null;
        string? decodeReason = null;
        ManagerLease? newLease = null;
        ManagerSigningKey? signingKey;
        string? keyReason;

        // The && short-circuits: if the key does not resolve, the payload is never decoded and
        // decodeReason stays null. That is why keyReason is tried first when building the summary
        // below.
        if (manifest.TryResolveForNewEnvelope(applied.Envelope.KeyId, effectiveTime.Instant, out signingKey, out keyReason)
            && CanonicalCbor.TryDecode(applied.Envelope.Payload, out CborValue decoded, out decodeReason))
        {
            if (decoded is CborValue.Map map)
            {
                if (!ManagerLease.TryRead(
                    map,
                    new LeaseAcceptanceContext(
                        environment,
                        manifest,
                        installationId,
                        expectedNonce,
                        productVersion,
                        currentLease?.RevocationEpoch ?? 0,
                        effectiveTime.Instant),
                    signingKey,
                    applied.Envelope.PayloadBase64Url,
                    out newLease,
                    out leaseReason))
                {
                    // TryRead may have assigned the out value before failing; clearing it keeps
                    // the single null check below as the only gate for a usable lease.
                    newLease = null;
                }
            }
        }

        if (newLease is null)
        {
            // Not a usable lease — treat as a recoverable transient condition.
            string summary = keyReason ?? decodeReason ?? leaseReason ?? "unknown";
            return await PersistTransientFailureAsync(
                state, effectiveTime, reportedCounter, retryAfter: null, currentLease,
                "Applied envelope did not yield a usable lease: " + summary,
                cancellationToken).ConfigureAwait(false);
        }

        // Fold the accepted lease's authenticated `server_time` into the clock BEFORE computing the next
        // schedule and the persisted clock state.
        clock.RecordAuthenticatedServerTime(newLease.ServerTime);

        // The next normal renewal comes from the new lease's RefreshAfter plus jitter. The old
        // schedule, including any failure backoff, is discarded.
        RenewalScheduleState newRenewal = RenewalSchedule.ScheduleNormalRenewal(newLease.RefreshAfter, jitter);

        // A validated renewal replaces the old current lease wholesale; only the manifest and the
        // deactivation flag carry over, and any signed refusal override is cleared.
        LicensingState updated = new LicensingState(
            state.Manifest,
            newLease.PayloadBase64Url,
            newLease.SigningKeyId,
            clock.State,
            newRenewal,
            state.IsDeactivated,
            reportedCounter,
            null);

        // State is saved before the status is computed; if saving throws, no success result is
        // returned even though the clock was already advanced in memory.
        await store.SaveAsync(updated, cancellationToken).ConfigureAwait(false);

        // This reads the clock again instead of reusing effectiveTime, so the status reflects the
        // server time just recorded.
        LicenseStatus status = LicenseStateMachine.Evaluate(
            newLease, clock.Read(), refusal: null, state.IsDeactivated);

        return new RenewalCycleResult(AttemptedNetworkCall: true, status, Diagnostic: null);
    }

    /// <summary>
    /// Handles <see cref="ManagerResponseOutcome.RequestNeedsCorrection"/>. When the classifier asks for the
    /// request to be regenerated and retried, the renewal schedule is left as it is, so the next invocation
    /// sends a fresh request; otherwise the attempt is recorded as a transient failure and left to the
    /// failure backoff.
    /// </summary>
    private async Task<RenewalCycleResult> HandleCorrectionAsync(
        LicensingState state,
        EffectiveTime effectiveTime,
        ulong reportedCounter,
        ManagerResponseOutcome.RequestNeedsCorrection correction,
        ManagerLease? currentLease,
        CancellationToken cancellationToken)
    {
        // With ShouldRegenerateAndRetry the schedule is kept as loaded, so IsDue stays true and
        // the next invocation sends again at once. The counter is still advanced and saved here,
        // so that retry goes out with the next value (persisted 42 gives a retry of 43).
        RenewalScheduleState renewal = correction.ShouldRegenerateAndRetry
            ? state.Renewal
            : RenewalSchedule.RecordTransientFailure(state.Renewal, effectiveTime.Instant, retryAfter: null, jitter);

        LicensingState updated = state with
        {
            Clock = clock.State,
            ReportedCounter = reportedCounter,
            Renewal = renewal,
        };

        await store.SaveAsync(updated, cancellationToken).ConfigureAwait(false);

        // The current lease and any existing sticky refusal are evaluated unchanged; only the
        // counter, clock and schedule moved.
        LicenseStatus status = LicenseStateMachine.Evaluate(
            currentLease, effectiveTime, state.StickyRefusal, state.IsDeactivated);

        return new RenewalCycleResult(
            AttemptedNetworkCall: true, status, Diagnostic: "Request needs correction (" + correction.Reason + ").");
    }

    private async Task<RenewalCycleResult> HandleDefinitiveRefusalAsync(
        LicensingState state,
        EffectiveTime effectiveTime,
        ulong reportedCounter,
        ManagerResponseOutcome.DefinitiveRefusal refusal,
        ManagerLease? currentLease,
        CancellationToken cancellationToken)
    {
        // Persist the refusal as sticky state so a later offline/no-attempt cycle keeps evaluating to the
        // refusal's own status. The retry schedule follows the generic transient-failure rule.
        RenewalScheduleState renewal = RenewalSchedule.RecordTransientFailure(
            state.Renewal, effectiveTime.Instant, retryAfter: null, jitter);

        // The refusal replaces any earlier sticky refusal. The current lease fields are kept, so
        // later evaluations still see that lease alongside the refusal.
        LicensingState updated = state with
        {
            Clock = clock.State,
            ReportedCounter = reportedCounter,
            Renewal = renewal,
            StickyRefusal = refusal.Refusal,
        };

        await store.SaveAsync(updated, cancellationToken).ConfigureAwait(false);

        // The new refusal is used for this status straight away rather than waiting for a later
        // reload to pick it up from state.
        LicenseStatus status = LicenseStateMachine.Evaluate(
            currentLease, effectiveTime, refusal.Refusal, state.IsDeactivated);

        return new RenewalCycleResult(
            AttemptedNetworkCall: true, status, Diagnostic: "Definitive refusal (" + refusal.Refusal.RawReason + ").");
    }

    private async Task<RenewalCycleResult> PersistTransientFailureAsync(
        LicensingState state,
        EffectiveTime effectiveTime,
        ulong reportedCounter,
        TimeSpan? retryAfter,
        ManagerLease? currentLease,
        string diagnostic,
        CancellationToken cancellationToken)
    {
        // retryAfter from the server, when present, is handed to the backoff; transport failures
        // and unusable envelopes pass null.
        RenewalScheduleState renewal = RenewalSchedule.RecordTransientFailure(
            state.Renewal, effectiveTime.Instant, retryAfter, jitter);

        // Lease fields and StickyRefusal carry over unchanged, so a transient failure never
        // downgrades or upgrades the stored lease.
        LicensingState updated = state with
        {
            Clock = clock.State,
            ReportedCounter = reportedCounter,
            Renewal = renewal,
        };

        // Saving before building the result means the advanced counter is on disk even if the
        // caller ignores the return value.
        await store.SaveAsync(updated, cancellationToken).ConfigureAwait(false);

        LicenseStatus status = LicenseStateMachine.Evaluate(
            currentLease, effectiveTime, state.StickyRefusal, state.IsDeactivated);

        return new RenewalCycleResult(AttemptedNetworkCall: true, status, Diagnostic: diagnostic);
    }

    // --- State reconstruction. --------------------------------------------------------------

    /// <summary>
    /// The reconstructed per-invocation context. Kept as a single record (rather than out-parameters) so the
    /// rest of the cycle reads as straightforward well-named locals instead of a long fixed-size return type.
    /// <c>Manifest</c> is <c>null</c> when there is no usable persisted manifest to verify anything against;
    /// <c>CurrentLease</c> is <c>null</c> when there is no manifest, no lease has been persisted, or the
    /// persisted lease could not be decoded/verified.
    /// </summary>
    private sealed record ReconstructedContext(
        LicensingState State,
        EffectiveTime EffectiveTime,
        ManagerKeyManifest? Manifest,
        ManagerLease? CurrentLease,
        string? Diagnostic);

    /// <summary>
    /// Rebuilds the key manifest and current lease from the persisted state document and reads the effective
    /// time. Each persisted document is a captured result from an earlier network round trip, so it must be
    /// fully re-validated here rather than trusted because it was once valid.
    /// </summary>
    private async Task<ReconstructedContext> ReconstructAsync(CancellationToken cancellationToken)
    {
        LicensingState state = await store.LoadAsync(cancellationToken).ConfigureAwait(false);

        // `Read()` is the one sanctioned way to ask "now" for trust decisions in this cycle.
        EffectiveTime effectiveTime = clock.Read();

        // With no accepted manifest there is nothing to check a lease against, so any lease fields
        // in state are ignored.
        if (state.Manifest.AcceptedPayloadBase64Url is not { } manifestBase64)
        {
            // Nothing has been accepted yet — no manifest to reconstruct, no lease possible, nothing to
            // verify against. The caller treats this as "nothing to do" rather than a renewal attempt.
            return new ReconstructedContext(state, effectiveTime, Manifest: null, CurrentLease: null, Diagnostic: null);
        }

        // The manifest is rebuilt against the current product and effective instant on every load,
        // so one that was valid when saved can fail here.
        if (!ManagerKeyManifest.FromPersisted(
            manifestBase64,
            environment.Product,
            effectiveTime.Instant,
            state.Manifest,
            out ManagerKeyManifest manifest,
            out string? manifestReason))
        {
            // A persisted manifest that no longer reconstructs is worth surfacing rather than silently
            // treating this as a fresh/empty install.
            return new ReconstructedContext(
                state, effectiveTime, Manifest: null, CurrentLease: null,
                Diagnostic: "Persisted key manifest is unusable: " + manifestReason);
        }

        (ManagerLease? currentLease, string? leaseDiagnostic) = TryReconstructCurrentLease(state, manifest);

        return new ReconstructedContext(state, effectiveTime, manifest, currentLease, leaseDiagnostic);
    }

    private (ManagerLease? Lease, string? Diagnostic) TryReconstructCurrentLease(
        LicensingState state, ManagerKeyManifest manifest)
    {
        // Both payload and key ID must be present; one without the other is treated the same as no
        // lease.
        if (state.LeasePayloadBase64Url is not { } leaseBase64 || state.LeaseSigningKeyId is not { } leaseKeyId)
        {
            return (null, null); // no lease has ever been accepted for this installation yet
        }

        // Persisted documents resolve keys without an instant, unlike TryResolveForNewEnvelope
        // above, which is given the current time.
        if (!manifest.TryResolveForPersistedDocument(leaseKeyId, out ManagerSigningKey? signingKey, out string? keyReason))
        {
            return (null, "Persisted lease's signing key no longer resolves: " + keyReason);
        }

        // The persisted lease is re-checked against this installation, product and version. A
        // lease saved under a different version may no longer load.
        if (!ManagerLease.FromPersisted(
            leaseBase64,
            signingKey,
            manifest,
            environment.Product,
            installationId,
            productVersion,
            out ManagerLease? currentLease,
            out string? leaseReason))
        {
            return (null, "Persisted lease is unusable: " + leaseReason);
        }

        return (currentLease, null);
    }

    // --- Helpers. ----------------------------------------------------------------------------

    private static RenewalCycleResult NotDue(
        LicensingState state, EffectiveTime effectiveTime, ManagerLease? lease, string? diagnostic)
    {
        // Shared by every no-send path; AttemptedNetworkCall false tells the caller nothing was persisted.
        LicenseStatus status = LicenseStateMachine.Evaluate(
            lease, effectiveTime, state.StickyRefusal, state.IsDeactivated);

        return new RenewalCycleResult(AttemptedNetworkCall: false, status, diagnostic);
    }
}
