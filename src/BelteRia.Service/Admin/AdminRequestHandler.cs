using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using BelteRia.Contracts.Admin;
using BelteRia.Domain.Auditing;
using BelteRia.Domain.Authorization;
using BelteRia.Domain.Branding;
using BelteRia.Domain.Cluster;
using BelteRia.Domain.Printing;
using BelteRia.Domain.Resources;
using BelteRia.Domain.Security;
using BelteRia.Domain.Transfers;
using BelteRia.Guacamole;
using BelteRia.Infrastructure.Licensing;
using BelteRia.Licensing.Protocol;
using BelteRia.Licensing.State;
using BelteRia.Service.Cluster;
using BelteRia.Service.Certificates;
using BelteRia.Application.Sessions;
using BelteRia.Service.Configuration;
using BelteRia.Service.Engine;
using BelteRia.Service.Printing;
using BelteRia.Service.Sessions;
using BelteRia.Windows.Certificates;
using BelteRia.Windows.Imaging;
using BelteRia.Windows.Security;
using Microsoft.Extensions.Options;

namespace BelteRia.Service.Admin;

/// <summary>
/// Carries out Admin Protocol operations on behalf of the console, while the service is running.
/// </summary>
/// <remarks>
/// A certificate mistake, a secret storage failure or a refused operation comes back as an
/// <see cref="AdminErrorResponse"/> so the console can say what went wrong.
/// </remarks>
public sealed class AdminRequestHandler(
    GuacdMonitor monitor,
    GuacdHealthProbe probe,
    PersistedCertificateProvider certificates,
    IHttpsCertificateResolver certificateResolver,
    IPublishedResourceStore resources,
    ActiveSessionRegistry sessions,
    InteractiveSessionCloser interactiveSessions,
    IPortalBrandingStore branding,
    ITransferSettingsStore transferSettings,
    ISecondFactorStore secondFactors,
    ISecondFactorSettingsStore secondFactorSettings,
    IOptions<BelteRiaOptions> options,
    IAuditTrail auditTrail,
    AdminAuditRecorder audit,
    LicensingRenewalCycle licensing,
    LicensingActivationCycle licensingActivation,
    LicensingEnvironment licensingEnvironment,
    RemoteAccessCoordinator remoteAccess,
    IPrincipalLookup principals,
    TimeProvider time,
    EnrollmentCodeStore enrollmentCodes,
    IPrintAgentStore printAgents,
    ConnectedPrintAgents connectedPrintAgents,
    ILogger<AdminRequestHandler> logger,
    SessionShellCoordinator? shellCoordinator = null,
    ClusterSeatRegistry? clusterSeats = null,
    ClusterSeatHeartbeat? clusterHeartbeat = null,
    Ed25519InstallationSigningKey? installationKey = null)
{
    private readonly TransferOptions transferLimits = options.Value.Transfer;
    private readonly bool sessionAgentEnabled = options.Value.SessionAgent.Enabled;
    private readonly ClusterOptions cluster = options.Value.Cluster;

    /// <summary>
    /// Runs one request and returns either its response or, when the operation fails in a way the console can
    /// describe, an <see cref="AdminErrorResponse"/>.
    /// </summary>
    public async Task<AdminResponse> HandleAsync(AdminRequest request, AdminCaller? caller = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A missing caller is logged and audited as the Unknown caller rather than rejected.
        caller ??= AdminCaller.Unknown;
        logger.LogInformation(
            "Admin operation {Operation} requested by {Caller} ({CallerSid}).",
            request.GetType().Name, caller.DisplayName, caller.Sid);

        // This is set only for a secret storage failure, so the audit recorder can tell the host
        // failing apart from a request that was refused.
        bool broke = false;
        AdminResponse response;
        try
        {
            // Any exception other than the three caught below escapes this method, and the audit
            // step below is then skipped for that request.
            response = await DispatchAsync(request, caller, cancellationToken).ConfigureAwait(false);
        }
        catch (CertificateResolutionException certificateFailure)
        {
            // A file the administrator supplied is at fault, and the console can name it.
            logger.LogWarning(certificateFailure, "Admin operation {Operation} rejected.", request.GetType().Name);
            response = new AdminErrorResponse { Code = "certificate-rejected", Message = certificateFailure.Message };
        }
        catch (SecretProtectionException storageFailure)
        {
            // This is the host refusing to do its bookkeeping; the failure is flagged for the audit record.
            logger.LogError(storageFailure, "Admin operation {Operation} failed on secret storage.", request.GetType().Name);
            broke = true;
            response = new AdminErrorResponse { Code = "secret-storage-failed", Message = storageFailure.Message };
        }
        catch (InvalidOperationException invalid)
        {
            logger.LogWarning(invalid, "Admin operation {Operation} refused.", request.GetType().Name);
            response = new AdminErrorResponse { Code = "invalid-request", Message = invalid.Message };
        }

        // Whatever the outcome, the recorder decides whether the operation leaves an audit record.
        await audit.RecordIfRelevantAsync(request, response, caller, broke, cancellationToken).ConfigureAwait(false);

        return response;
    }

    private async Task<AdminResponse> DispatchAsync(AdminRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        switch (request)
        {
            case GetServiceInfoRequest:
                return ServiceInfo();

            case GetEngineHealthRequest:
                return await EngineHealthAsync(cancellationToken).ConfigureAwait(false);

            case GetCertificateInfoRequest:
                return CertificateInfo();

            case ImportCertificateRequest import:
                return await ImportAsync(import, caller, cancellationToken).ConfigureAwait(false);

            case GenerateSelfSignedCertificateRequest generate:
                return await GenerateCertificateAsync(generate, caller, cancellationToken).ConfigureAwait(false);

            case ListStoreCertificatesRequest:
                return ListStoreCertificates();

            case UseStoreCertificateRequest reference:
                return await UseStoreCertificateAsync(reference, caller, cancellationToken).ConfigureAwait(false);

            case ListResourcesRequest:
                return await ListResourcesAsync(cancellationToken).ConfigureAwait(false);

            case PublishResourceRequest publish:
                return await PublishAsync(publish, caller, cancellationToken).ConfigureAwait(false);

            case DeleteResourceRequest delete:
                return await DeleteAsync(delete, caller, cancellationToken).ConfigureAwait(false);

            case ResolvePrincipalRequest resolve:
                return ResolvePrincipal(resolve);

            case GrantResourceRequest grant:
                return await GrantAsync(grant, caller, cancellationToken).ConfigureAwait(false);

            case RevokeResourceRequest revoke:
                return await RevokeAsync(revoke, caller, cancellationToken).ConfigureAwait(false);

            case ListSessionsRequest:
                return ListSessions();

            case DisconnectSessionRequest disconnect:
                return DisconnectSession(disconnect, caller);

            case EndSessionRequest end:
                return EndSession(end, caller);

            case ListAuditRequest audit:
                return await ListAuditAsync(audit, cancellationToken).ConfigureAwait(false);

            case GetBrandingRequest:
                return await BrandingAsync(cancellationToken).ConfigureAwait(false);

            case SetBrandingColorsRequest colors:
                return await SetBrandingColorsAsync(colors, caller, cancellationToken).ConfigureAwait(false);

            case SetBrandingTextsRequest texts:
                return await SetBrandingTextsAsync(texts, caller, cancellationToken).ConfigureAwait(false);

            case SetBrandingAssetRequest asset:
                return await SetBrandingAssetAsync(asset, caller, cancellationToken).ConfigureAwait(false);

            case ClearBrandingAssetRequest clear:
                return await ClearBrandingAssetAsync(clear, caller, cancellationToken).ConfigureAwait(false);

            case ResetBrandingRequest:
                return await ResetBrandingAsync(caller, cancellationToken).ConfigureAwait(false);

            case GetTransferSettingsRequest:
                return await TransferSettingsAsync(cancellationToken).ConfigureAwait(false);

            case SetTransferSettingsRequest transfer:
                return await SetTransferSettingsAsync(transfer, caller, cancellationToken).ConfigureAwait(false);

            case GetLicenseStatusRequest:
                return await LicenseStatusAsync(cancellationToken).ConfigureAwait(false);

            case RenewLicenseNowRequest:
                return await RenewLicenseNowAsync(caller, cancellationToken).ConfigureAwait(false);

            case ActivateLicenseRequest activate:
                return await ActivateLicenseAsync(activate, caller, cancellationToken).ConfigureAwait(false);

            case IssuePrintAgentCodeRequest:
                return IssuePrintAgentCode(caller);

            case ListPrintAgentsRequest:
                return await ListPrintAgentsAsync(cancellationToken).ConfigureAwait(false);

            case RevokePrintAgentRequest revokeAgent:
                return await RevokePrintAgentAsync(revokeAgent, caller, cancellationToken).ConfigureAwait(false);

            case GetSecondFactorRequest:
                return await SecondFactorAsync(cancellationToken).ConfigureAwait(false);

            case SetSecondFactorModeRequest mode:
                return await SetSecondFactorModeAsync(mode, caller, cancellationToken).ConfigureAwait(false);

            case ResetSecondFactorRequest reset:
                return await ResetSecondFactorAsync(reset, caller, cancellationToken).ConfigureAwait(false);

            // A request type added to the contract but not to this switch ends up here as an error
            // response, not an exception.
            default:
                return new AdminErrorResponse
                {
                    Code = "unsupported-operation",
                    Message = $"Operation {request.GetType().Name} is not supported by this version.",
                };
        }
    }

    private async Task<AdminResponse> TransferSettingsAsync(CancellationToken cancellationToken)
    {
        TransferSettings settings = await transferSettings.LoadAsync(cancellationToken).ConfigureAwait(false);
        return Describe(settings);
    }

    private async Task<AdminResponse> SetTransferSettingsAsync(SetTransferSettingsRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        // Enum.TryParse also accepts numeric text such as "5", even when that number has no named
        // value; IsDefined keeps a value like that from being stored, as in the asset-kind parser below.
        if (!Enum.TryParse(request.Location, ignoreCase: true, out TransferLocation location) || !Enum.IsDefined(location))
        {
            return new AdminErrorResponse
            {
                Code = "invalid-transfer-location",
                Message = $"\"{request.Location}\" is not a transfer location. Use {nameof(TransferLocation.ProductData)} " +
                          $"or {nameof(TransferLocation.UserProfile)}.",
            };
        }

        TransferSettings settings = new()
        {
            Enabled = request.Enabled,
            Location = location,
            AllowUpload = request.AllowUpload,
            AllowDownload = request.AllowDownload,
        };

        await transferSettings.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
        logger.LogInformation(
            "{Caller} set file transfer to {State}, stored in {Location}.",
            caller, settings.Enabled ? "enabled" : "disabled", settings.Location);
        return Describe(settings);
    }

    /// <summary>
    /// Reports the policy and everyone who has enrolled, so the console's view is one round trip rather than two
    /// that could disagree about which mode is in force.
    /// </summary>
    private async Task<AdminResponse> SecondFactorAsync(CancellationToken cancellationToken)
    {
        SecondFactorMode mode = await secondFactorSettings.LoadAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<SecondFactorEnrollment> enrolled = await secondFactors.ListAsync(cancellationToken).ConfigureAwait(false);
        return Describe(mode, enrolled);
    }

    /// <summary>
    /// Sets how a second factor is demanded.
    /// </summary>
    private async Task<AdminResponse> SetSecondFactorModeAsync(SetSecondFactorModeRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        // As with the transfer location, numeric text is refused; so is Unknown, which is never stored.
        if (!Enum.TryParse(request.Mode, ignoreCase: true, out SecondFactorMode mode) || !Enum.IsDefined(mode) || mode == SecondFactorMode.Unknown)
        {
            return new AdminErrorResponse
            {
                Code = "invalid-second-factor-mode",
                Message = $"\"{request.Mode}\" is not a second factor mode. Use {nameof(SecondFactorMode.Disabled)}, " +
                          $"{nameof(SecondFactorMode.Optional)} or {nameof(SecondFactorMode.Required)}.",
            };
        }

        // The mode is saved before the enrolments are read, so the response reflects the policy
        // that was just stored.
        await secondFactorSettings.SaveAsync(mode, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("{Caller} set the second factor policy to {Mode}.", caller, mode);
        IReadOnlyList<SecondFactorEnrollment> enrolled = await secondFactors.ListAsync(cancellationToken).ConfigureAwait(false);
        return Describe(mode, enrolled);
    }

    /// <summary>
    /// Removes one account's enrolment, the recovery path for a secret that went astray or a device that
    /// cannot be reached. The account is addressed only by SID: re-resolving a name here could remove a different
    /// account to the one the administrator meant if it has been renamed.
    /// </summary>
    private async Task<AdminResponse> ResetSecondFactorAsync(ResetSecondFactorRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Sid))
        {
            return new AdminErrorResponse { Code = "invalid-request", Message = "A second factor enrolment is removed by SID, and none was supplied." };
        }

        // False means no enrolment existed for that SID. Nothing is changed in that case, and an
        // error is returned instead.
        bool removed = await secondFactors.RemoveAsync(request.Sid, cancellationToken).ConfigureAwait(false);
        if (!removed)
        {
            return new AdminErrorResponse
            {
                Code = "second-factor-not-enrolled",
                Message = $"No second factor enrolment exists for {request.Sid}.",
            };
        }

        logger.LogWarning(
            "{Caller} removed the second factor enrolment of {Sid}. That account signs in with the password alone until it enrols again.",
            caller, request.Sid);

        // The mode is read again rather than passed in, because this request does not change it.
        SecondFactorMode mode = await secondFactorSettings.LoadAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<SecondFactorEnrollment> enrolled = await secondFactors.ListAsync(cancellationToken).ConfigureAwait(false);
        return Describe(mode, enrolled);
    }

    private static SecondFactorResponse Describe(SecondFactorMode mode, IReadOnlyList<SecondFactorEnrollment> enrolled) => new()
    {
        Mode = mode.ToString(),
        Enrollments = new List<SecondFactorEnrollmentEntry>(enrolled.Select(entry => new SecondFactorEnrollmentEntry
        {
            Sid = entry.Sid,
            AccountDisplayName = entry.AccountDisplayName,
            EnrolledAtUtc = entry.EnrolledAtUtc,
            LastUsedAtUtc = entry.LastUsedAtUtc,
        })),
    };

    /// <summary>
    /// UserFolderName is a fixed value, and the three limits come from configuration, not from the
    /// stored settings. Saving settings therefore never changes the limits.
    /// </summary>
    private TransferSettingsResponse Describe(TransferSettings settings) => new()
    {
        Enabled = settings.Enabled,
        Location = settings.Location.ToString(),
        AllowUpload = settings.AllowUpload,
        AllowDownload = settings.AllowDownload,
        UserFolderName = "BelteRia",
        MaxFileBytes = transferLimits.MaxFileBytes,
        MaxSessionBytes = transferLimits.MaxSessionBytes,
        MaxFilesPerSession = transferLimits.MaxFilesPerSession,
    };

    /// <summary>
    /// Reports the renewal manager's current state without attempting a network exchange: a status request
    /// from the console is answered from the current state, not by exchanging.
    /// </summary>
    private async Task<AdminResponse> LicenseStatusAsync(CancellationToken cancellationToken)
    {
        LicenseStatus status = await licensing.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        // A status request never reaches the network, so AttemptedNetworkCall is always false and
        // there is no diagnostic.
        return Describe(status, attemptedNetworkCall: false, diagnostic: null);
    }

    /// <summary>
    /// Attempts one renewal exchange right now: the deliberate response to a console's renewal
    /// action, distinct from the status refresh, which never does this. The outcome is returned along with the
    /// renewal manager's state afterwards, so the console can report both at once.
    /// </summary>
    private async Task<AdminResponse> RenewLicenseNowAsync(AdminCaller caller, CancellationToken cancellationToken)
    {
        RenewalCycleResult cycle = await licensing.RunAsync(cancellationToken).ConfigureAwait(false);
        logger.LogInformation(
            "License renewal requested by {Caller} ({CallerSid}). Network call attempted: {Attempted}. State {State}.",
            caller.DisplayName, caller.Sid, cycle.AttemptedNetworkCall, cycle.Status.State);
        return Describe(cycle.Status, attemptedNetworkCall: cycle.AttemptedNetworkCall, diagnostic: cycle.Diagnostic);
    }

    /// <summary>
    /// Redeems an activation code. The outcome -- activated or not -- is returned along with the renewal manager's
    /// state afterwards, so the console can report both at once, exactly as a renewal does.
    /// </summary>
    private async Task<AdminResponse> ActivateLicenseAsync(ActivateLicenseRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.ActivationCode))
        {
            return new AdminErrorResponse { Code = "activation-code-missing", Message = "An activation code is required." };
        }

        // The code is trimmed, so pasted surrounding whitespace does not fail activation.
        // Whitespace-only input was already refused above.
        ActivationCycleResult cycle = await licensingActivation
            .ActivateAsync(request.ActivationCode.Trim(), cancellationToken).ConfigureAwait(false);
        logger.LogInformation(
            "License activation requested by {Caller} ({CallerSid}). Activated: {Activated}. State {State}, allocated {Allocated}.",
            caller.DisplayName, caller.Sid, cycle.Activated, cycle.Status.State, cycle.AllocatedConcurrentUsers);
        // This is always reported as attempted. Unlike a renewal, an activation has no path that
        // skips the exchange.
        return Describe(cycle.Status, attemptedNetworkCall: true, diagnostic: cycle.Diagnostic);
    }

    private LicenseStatusResponse Describe(LicenseStatus status, bool attemptedNetworkCall, string? diagnostic) => new()
    {
        State = status.State.ToString(),
        AdmitsNewSessions = status.AdmitsNewSessions,
        ManagerReason = status.ManagerReason,
        EffectiveTimeUtc = status.EffectiveTime,
        Continuity = status.Continuity.ToString(),
        AllocatedConcurrentUsers = status.AllocatedConcurrentUsers,
        Environment = licensingEnvironment.Name,
        InstallationId = TryInstallationId(),
        AttemptedNetworkCall = attemptedNetworkCall,
        Diagnostic = diagnostic,
    };

    /// <summary>
    /// The installation's stable identifier, so an operator can see what this installation identifies itself as.
    /// <c>null</c> when no installation signing key is present or it cannot be read.
    /// </summary>
    private string? TryInstallationId()
    {
        // Reading InstallationId can throw when the key cannot be presented, so a status response
        // still goes out with the identifier null rather than failing.
        try
        {
            return installationKey?.InstallationId;
        }
        catch (InvalidOperationException)
        {
            // No usable installation signing key can be presented.
            return null;
        }
    }

    private AdminResponse ServiceInfo()
    {
        var version = Licensing.ProductVersionResolver.Current;

        // Cluster counts are null except on the control node, the only one that holds the seat registry.
        bool control = cluster.Role == ClusterRole.ControlNode;

        return new ServiceInfoResponse
        {
            Version = $"{version.Major}.{version.Minor}.{version.Patch}",
            Build = version.Build,
            StartedAtUtc = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime(),
            ClusterRole = cluster.Role.ToString(),
            ControlNodeAddress = cluster.ControlNodeAddress,
            ControlNodeReachable = clusterHeartbeat?.LastContactSucceeded,

            // Counted from the registry's own aging rule, so a node that stopped renewing is not still counted.
            ClusterNodes = control ? clusterSeats?.FreshNodes : null,
            ClusterSeatsInUse = control ? clusterSeats?.Seated().Count : null,
        };
    }

    private async Task<AdminResponse> ListAuditAsync(ListAuditRequest request, CancellationToken cancellationToken)
    {
        // The limit is passed through unchanged; whatever bounding a zero or oversized value gets
        // is left to the audit trail.
        IReadOnlyList<AuditEntry> entries = await auditTrail.ReadRecentAsync(request.Limit, cancellationToken).ConfigureAwait(false);
        return new AuditListResponse
        {
            Entries = new List<AuditEntryResponse>(entries.Select(entry => new AuditEntryResponse
            {
                Id = entry.Id,
                OccurredAtUtc = entry.OccurredAtUtc,
                Operation = entry.Operation,
                Outcome = entry.Outcome.ToString(),
                ActorSid = entry.ActorSid,
                ActorDisplayName = entry.ActorDisplayName,
                Target = entry.Target,
                Detail = entry.Detail,
            })),
        };
    }

    /// <summary>
    /// Reports the engine's health: the monitor's cached reading, or a live RDP check when there is none yet.
    /// </summary>
    private async Task<AdminResponse> EngineHealthAsync(CancellationToken cancellationToken)
    {
        // The monitor's cached reading is refreshed off the request path, which is the point: the console polls
        // this, and a handshake against a dead worker costs a full connect timeout every time. The live check is
        // kept for the instant before the monitor's first reading exists.
        GuacdHealth health = monitor.Current
            ?? await probe.CheckAsync(monitor.Endpoint, "rdp", cancellationToken).ConfigureAwait(false);

        return new EngineHealthResponse
        {
            State = health.State.ToString(),
            IsHealthy = health.IsHealthy,
            Endpoint = health.Endpoint,
            CheckedAtUtc = health.CheckedAtUtc,
            ElapsedMilliseconds = (int)health.Elapsed.TotalMilliseconds,
            ProtocolVersion = health.ProtocolVersion,
            ParameterCount = health.ParameterCount,
            Detail = health.Detail,
        };
    }

    /// <summary>
    /// Describes the certificate the portal is serving now, and where it came from. The origin is what tells the
    /// administrator whether a self-signed certificate is a development fallback or the standing one.
    /// </summary>
    private AdminResponse CertificateInfo() => Describe(certificates.Current);

    private CertificateInfoResponse Describe(X509Certificate2 certificate)
    {
        // Provenance is read separately from the certificate being described. Describe(replaced)
        // therefore pairs the new certificate with whatever origin the provider now reports.
        var (origin, isReference) = certificates.Provenance;

        return new CertificateInfoResponse
        {
            Subject = certificate.Subject,
            Issuer = certificate.Issuer,
            Thumbprint = certificate.Thumbprint,
            NotBeforeUtc = certificate.NotBefore.ToUniversalTime(),
            NotAfterUtc = certificate.NotAfter.ToUniversalTime(),
            IsSelfSigned = string.Equals(certificate.Subject, certificate.Issuer, StringComparison.Ordinal),
            Origin = origin,
            IsStoreReference = isReference,
        };
    }

    private async Task<AdminResponse> ImportAsync(ImportCertificateRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        byte[] content;
        try
        {
            // A missing payload is refused like malformed base64.
            content = Convert.FromBase64String(request.Pkcs12Base64);
        }
        catch (Exception reason) when (reason is FormatException or ArgumentNullException)
        {
            return new AdminErrorResponse { Code = "invalid-encoding", Message = "The certificate payload is not valid base64." };
        }

        // Rejected content surfaces as CertificateResolutionException. HandleAsync turns that into
        // certificate-rejected, so no check is needed here.
        X509Certificate2 replaced = await certificates.ImportAsync(content, cancellationToken).ConfigureAwait(false);

        logger.LogInformation(
            "HTTPS certificate replaced by {Caller} ({CallerSid}). Now serving {Thumbprint}, subject {Subject}, valid until {NotAfter}.",
            caller.DisplayName, caller.Sid, replaced.Thumbprint, replaced.Subject, replaced.NotAfter.ToUniversalTime());
        return Describe(replaced);
    }

    private async Task<AdminResponse> GenerateCertificateAsync(GenerateSelfSignedCertificateRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        X509Certificate2 created = await certificates.GenerateSelfSignedAsync(request.SubjectName, cancellationToken).ConfigureAwait(false);

        logger.LogInformation(
            "Self-signed HTTPS certificate generated by {Caller} ({CallerSid}). Now serving {Thumbprint}, subject {Subject}, valid until {NotAfter}.",
            caller.DisplayName, caller.Sid, created.Thumbprint, created.Subject, created.NotAfter.ToUniversalTime());
        return Describe(created);
    }

    /// <summary>
    /// Reports the certificates present in the machine's personal certificate store, without changing anything.
    /// A candidate that cannot be served is listed with the reason, alongside the ones that can be.
    /// </summary>
    private AdminResponse ListStoreCertificates() => new StoreCertificateListResponse
    {
        Certificates = new List<StoreCertificateResponse>(
            certificateResolver.ListMachineStore().Select(candidate => new StoreCertificateResponse
            {
                Thumbprint = candidate.Thumbprint,
                Subject = candidate.Subject,
                Issuer = candidate.Issuer,
                NotAfterUtc = candidate.NotAfterUtc,
                IsUsable = candidate.IsUsable,
                Impediment = candidate.Impediment,
            })),
    };

    /// <summary>
    /// Serves the named certificate from the machine store instead of one this service keeps itself.
    /// </summary>
    private async Task<AdminResponse> UseStoreCertificateAsync(UseStoreCertificateRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        X509Certificate2 referenced = await certificates.UseStoreCertificateAsync(request.Thumbprint, cancellationToken).ConfigureAwait(false);

        logger.LogInformation(
            "HTTPS certificate now referenced from the machine store by {Caller} ({CallerSid}): {Thumbprint}, subject {Subject}, valid until {NotAfter}. Removing it from the store will leave the portal without a certificate.",
            caller.DisplayName, caller.Sid, referenced.Thumbprint, referenced.Subject, referenced.NotAfter.ToUniversalTime());
        return Describe(referenced);
    }

    private async Task<AdminResponse> BrandingAsync(CancellationToken cancellationToken)
    {
        PortalBranding current = await branding.LoadAsync(cancellationToken).ConfigureAwait(false);
        return Describe(current);
    }

    /// <summary>
    /// Validates and stores the three colours together, so a portal never renders one new colour beside two old ones.
    /// </summary>
    private async Task<AdminResponse> SetBrandingColorsAsync(SetBrandingColorsRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        // The checks short-circuit: the first colour that fails stops the parse, and none of the
        // three is saved. The stored colours are the parsed values, not the request strings.
        if (!BrandingColor.TryParse(request.Primary, out BrandingColor primary)
            || !BrandingColor.TryParse(request.Accent, out BrandingColor accent)
            || !BrandingColor.TryParse(request.Background, out BrandingColor background))
        {
            return new AdminErrorResponse
            {
                Code = "invalid-color",
                Message = "Colours must be written as #RRGGBB, with six hexadecimal digits. Named colours, rgb() and " +
                          "shorthand are not accepted, because the value is written into a stylesheet the portal serves.",
            };
        }

        // All three colours go to the store in one call, so there is no state with only some of
        // them changed.
        await branding.SaveColorsAsync(primary, accent, background, cancellationToken).ConfigureAwait(false);

        logger.LogInformation(
            "Portal colours changed by {Caller} ({CallerSid}): primary {Primary}, accent {Accent}, background {Background}.",
            caller.DisplayName, caller.Sid, primary.Value, accent.Value, background.Value);
        // The response is read back from the store, so it shows what was actually saved, including
        // any values the store fills in.
        return await BrandingAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Decodes, validates and stores an image, refusing anything the portal could not serve safely.
    /// </summary>
    /// <remarks>
    /// What is stored is the validator's output, not the bytes sent in.
    /// </remarks>
    private async Task<AdminResponse> SetBrandingAssetAsync(SetBrandingAssetRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        if (!TryParseAssetKind(request.Kind, out BrandingAssetKind kind))
        {
            return UnknownAssetKind(request.Kind);
        }

        byte[] content;
        try
        {
            content = Convert.FromBase64String(request.ContentBase64);
        }
        catch (FormatException)
        {
            return new AdminErrorResponse { Code = "invalid-encoding", Message = "The image payload is not valid base64." };
        }

        ValidatedBrandingImage validated;
        try
        {
            // The current time is passed in so the validator can stamp the asset. The stored bytes
            // are the re-encoded output, which is why the log reports the size after re-encoding.
            validated = BrandingImageValidator.Validate(kind, content, time.GetUtcNow());
        }
        catch (BrandingImageException imageFailure)
        {
            logger.LogWarning(imageFailure, "A {Kind} image sent by {Caller} was refused.", kind, caller.DisplayName);
            return new AdminErrorResponse { Code = "invalid-image", Message = imageFailure.Message };
        }

        // This is reached only after a successful validation; a refused image leaves the stored
        // asset untouched.
        await branding.SaveAssetAsync(validated.Asset, validated.Content, cancellationToken).ConfigureAwait(false);

        logger.LogInformation(
            "Portal {Kind} image replaced by {Caller} ({CallerSid}): {Width}x{Height}, {Bytes} bytes after re-encoding.",
            kind, caller.DisplayName, caller.Sid, validated.Asset.Width, validated.Asset.Height, validated.Asset.ByteCount);
        return await BrandingAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<AdminResponse> ClearBrandingAssetAsync(ClearBrandingAssetRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        if (!TryParseAssetKind(request.Kind, out BrandingAssetKind kind))
        {
            return UnknownAssetKind(request.Kind);
        }

        // Clearing a kind that has no image is not treated as an error here.
        await branding.ClearAssetAsync(kind, cancellationToken).ConfigureAwait(false);

        logger.LogInformation("Portal {Kind} image removed by {Caller} ({CallerSid}).", kind, caller.DisplayName, caller.Sid);
        return await BrandingAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<AdminResponse> ResetBrandingAsync(AdminCaller caller, CancellationToken cancellationToken)
    {
        await branding.ResetAsync(cancellationToken).ConfigureAwait(false);

        logger.LogInformation("Portal branding reset to the product identity by {Caller} ({CallerSid}).", caller.DisplayName, caller.Sid);
        return await BrandingAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates and stores the wording together, so a portal never shows a new name beside an old notice.
    /// </summary>
    /// <remarks>
    /// Every text is length-checked and every language checked against the supported set before the write, so
    /// nothing is stored in part.
    /// </remarks>
    private async Task<AdminResponse> SetBrandingTextsAsync(SetBrandingTextsRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        (string Name, string? Value, int Size)[] limits =
        [
            ("CustomerName", request.CustomerName, 80),
            ("PageTitle", request.PageTitle, 120),
            ("WelcomeText", request.WelcomeText, 300),
            ("LegalNotice", request.LegalNotice, 2000),
            ("FooterText", request.FooterText, 300),
            ("SupportInfo", request.SupportInfo, 300),
        ];

        foreach ((string name, string? value, int size) in limits)
        {
            // The length is measured after trimming, which is also the form that gets stored. For
            // example, 82 characters with two trailing spaces is 80 characters and passes the
            // CustomerName limit of 80. A null value is never checked.
            if (value is not null && value.Trim().Length > size)
            {
                return new AdminErrorResponse
                {
                    Code = "text-too-long",
                    Message = $"{name} is {value.Trim().Length} characters, over the {size}-character limit. The text was not stored: truncating it " +
                              $"would change what the administrator wrote without saying so.",
                };
            }
        }

        string? requestedDefault = request.DefaultLanguage;
        // A null or empty default is allowed and stored as no default, which the log shows as
        // "(browser)".
        if (requestedDefault is { Length: > 0 } && !PortalLanguages.IsSupported(requestedDefault))
        {
            return UnknownLanguage(requestedDefault);
        }

        // Every offered language is checked before anything is written, so one unknown code stops
        // the whole request.
        foreach (string offered in request.AvailableLanguages)
        {
            if (!PortalLanguages.IsSupported(offered))
            {
                return UnknownLanguage(offered);
            }
        }

        PortalTexts texts = new()
        {
            CustomerName = Trimmed(request.CustomerName),
            PageTitle = Trimmed(request.PageTitle),
            WelcomeText = Trimmed(request.WelcomeText),
            LegalNotice = Trimmed(request.LegalNotice),
            FooterText = Trimmed(request.FooterText),
            SupportInfo = Trimmed(request.SupportInfo),
            ShowDomainField = request.ShowDomainField,

            // Canonicalised on the way in, so the store holds the form the portal matches the browser's list against.
            DefaultLanguage = PortalLanguages.Normalize(request.DefaultLanguage),
            AvailableLanguages = new List<string>(
                request.AvailableLanguages.Select(PortalLanguages.Normalize).Where(code => code is not null).Select(code => code!).Distinct(StringComparer.Ordinal)),
        };

        await branding.SaveTextsAsync(texts, cancellationToken).ConfigureAwait(false);

        // The wording is logged by which fields were set, not in full.
        logger.LogInformation(
            "Portal texts changed by {Caller} ({CallerSid}). Customer name {NameState}, domain field {DomainField}, default language {Language}.",
            caller.DisplayName, caller.Sid, texts.CustomerName is null ? "cleared" : "set", texts.ShowDomainField ? "shown" : "hidden",
            texts.DefaultLanguage ?? "(browser)");
        return await BrandingAsync(cancellationToken).ConfigureAwait(false);
    }

    private static AdminErrorResponse UnknownLanguage(string received) => new()
    {
        Code = "unknown-language",
        Message = $"'{received}' is not a language this service can display. Available: {string.Join(", ", PortalLanguages.Supported)}.",
    };

    private static BrandingResponse Describe(PortalBranding branding) => new()
    {
        Primary = branding.Primary.Value,
        Accent = branding.Accent.Value,
        Background = branding.Background.Value,
        Logo = Describe(branding.Logo),
        BackgroundImage = Describe(branding.BackgroundImage),
        Favicon = Describe(branding.Favicon),
        Texts = new BrandingTextsResponse
        {
            CustomerName = branding.Texts.CustomerName,
            PageTitle = branding.Texts.PageTitle,
            WelcomeText = branding.Texts.WelcomeText,
            LegalNotice = branding.Texts.LegalNotice,
            FooterText = branding.Texts.FooterText,
            SupportInfo = branding.Texts.SupportInfo,
            ShowDomainField = branding.Texts.ShowDomainField,
            DefaultLanguage = branding.Texts.DefaultLanguage,
            AvailableLanguages = branding.Texts.AvailableLanguages,

            // The languages this service can display, delivered so the console does not keep a second list that
            // would drift.
            SupportedLanguages = PortalLanguages.Supported,
        },
        IsProductDefault = branding.IsProductDefault,
        UpdatedAtUtc = branding.UpdatedAtUtc,
    };

    private static BrandingAssetResponse? Describe(BrandingAsset? asset) => asset is null ? null : new BrandingAssetResponse
    {
        Kind = asset.Kind.ToString(),
        ContentType = asset.ContentType,
        Width = asset.Width,
        Height = asset.Height,
        ByteCount = asset.ByteCount,
        UpdatedAtUtc = asset.UpdatedAtUtc,
    };

    /// <summary>
    /// IsDefined rejects numeric text such as "7" that TryParse would otherwise accept as a kind.
    /// </summary>
    private static bool TryParseAssetKind(string? text, out BrandingAssetKind kind) =>
        Enum.TryParse(text?.Trim(), ignoreCase: true, out kind) && Enum.IsDefined(kind);

    private static AdminErrorResponse UnknownAssetKind(string? received) => new()
    {
        Code = "invalid-asset-kind",
        Message = $"'{received}' is not a branding image. Expected 'logo', 'background' or 'favicon'.",
    };

    private async Task<AdminResponse> ListResourcesAsync(CancellationToken cancellationToken)
    {
        var published = await resources.ListAsync(cancellationToken).ConfigureAwait(false);
        var grants = await resources.AllGrantsAsync(cancellationToken).ConfigureAwait(false);

        return new ResourceListResponse
        {
            Resources = new List<ResourceResponse>(published.Select(Describe)),
            Grants = new List<GrantResponse>(grants.Select(Describe)),
        };
    }

    private async Task<AdminResponse> PublishAsync(PublishResourceRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        if (!TryParseKind(request.Kind, out ResourceKind kind))
        {
            return new AdminErrorResponse
            {
                Code = "invalid-resource-kind",
                Message = $"'{request.Kind}' is not a resource kind. Expected 'desktop' or 'application'.",
            };
        }

        // A working directory does not reach the engine in any mode this product supports: RDP RemoteApp is not used,
        // so refusing now is better than a resource whose configured directory never takes effect.
        if (!string.IsNullOrWhiteSpace(request.WorkingDirectory))
        {
            return new AdminErrorResponse
            {
                Code = "working-directory-unsupported",
                Message = "The RDP engine accepts a working directory only in RemoteApp mode, which this product does not use. " +
                          "Publish the application without one; the program starts in whatever directory the session gives it.",
            };
        }

        // A window cannot be maximized when the window is the whole screen: a Desktop resource already is, so the
        // field would be honoured and do nothing, which is worse than refusing it.
        if (kind == ResourceKind.Desktop && request.StartMaximized)
        {
            return new AdminErrorResponse
            {
                Code = "start-maximized-unsupported-on-desktop",
                Message = "A desktop resource already fills the session, so there is no window to maximize. " +
                          "Publish it without asking to start maximized.",
            };
        }

        // Whitespace becomes null. A desktop keeps the trimmed value as it is; only an application
        // has its program checked and replaced by the full path.
        string? program = Trimmed(request.InitialProgram);
        if (kind == ResourceKind.Application)
        {
            if (!TryResolveProgram(program, out string? resolved, out AdminErrorResponse? failure))
            {
                return failure!;
            }

            // The stored value is the path from Path.GetFullPath, not the text the administrator
            // typed.
            program = resolved;
        }

        // With no Id in the request this is a new resource with a fresh Guid. With an Id, the
        // resource must already exist: a caller cannot choose the identifier of a new resource.
        Guid id = request.Id ?? Guid.NewGuid();
        // The lookup runs only for an update. Its CreatedAtUtc is kept below, so editing a
        // resource does not reset its creation time.
        PublishedResource? existing = request.Id is null ? null : await resources.FindAsync(id, cancellationToken).ConfigureAwait(false);
        if (request.Id is not null && existing is null)
        {
            return new AdminErrorResponse { Code = "resource-not-found", Message = $"No published resource has the identifier {id}." };
        }

        var resource = new PublishedResource
        {
            Id = id,
            Name = request.Name,
            Kind = kind,
            InitialProgram = program,

            // Always empty: a working directory is refused above.
            WorkingDirectory = null,
            IsEnabled = request.IsEnabled,

            // Applied by the session-agent shell rather than carried by RDP.
            StartMaximized = request.StartMaximized,
            CreatedAtUtc = existing?.CreatedAtUtc ?? time.GetUtcNow(),
        };

        await resources.SaveAsync(resource, cancellationToken).ConfigureAwait(false);

        logger.LogInformation(
            "Resource {Name} ({Kind}) {Action} by {Caller} ({CallerSid}), identifier {ResourceId}.",
            resource.Name, resource.Kind, existing is null ? "published" : "updated", caller.DisplayName, caller.Sid, resource.Id);

        // The flag is honoured by the agent's shell. With the agent disabled nothing applies the preference, which is
        // easy to mistake for a bug, so it is stated once at publish time rather than on every launch.
        if (resource.StartMaximized && !sessionAgentEnabled)
        {
            logger.LogWarning(
                "Resource {Name} asks to start maximized, but the session agent is disabled, so nothing applies it: " +
                "applications go through the RDP initial program, which carries no window state. Enable SessionAgent to make it take effect.",
                resource.Name);
        }

        return Describe(resource);
    }

    /// <summary>
    /// Deletion removes the resource together with its grants, and the remote access those grants implied on this host is
    /// released for every account they named.
    /// </summary>
    /// <remarks>
    /// The grants are read before the delete, because afterwards nothing would be left to find the accounts they named.
    /// Without the release, a person whose only grant was the deleted resource would be left in the remote users group
    /// with nothing to connect to.
    /// </remarks>
    private async Task<AdminResponse> DeleteAsync(DeleteResourceRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        PublishedResource? existing = await resources.FindAsync(request.Id, cancellationToken).ConfigureAwait(false);
        if (existing is null)
        {
            return new AdminErrorResponse { Code = "resource-not-found", Message = $"No published resource has the identifier {request.Id}." };
        }

        // Read before the delete, because afterwards nothing would be left to find the accounts
        // the grants named.
        IReadOnlyList<ResourceGrant> affected = await resources.GrantsOfAsync(request.Id, cancellationToken).ConfigureAwait(false);
        await resources.DeleteAsync(request.Id, cancellationToken).ConfigureAwait(false);

        // Each account named by the deleted grants is released once, whatever the letter case of
        // its SID, since several grants on the resource can name the same account. A release does
        // not by itself remove remote access: revoking a grant shows that the permission is
        // withdrawn only when this was the account's last reason for it.
        foreach (string sid in affected.Select(grant => grant.PrincipalSid).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // This is awaited for each account in turn. If one release throws, the accounts after
            // it are not released, while the resource and its grants are already deleted.
            await remoteAccess.ReleaseAsync(sid, cancellationToken).ConfigureAwait(false);

            // The session-agent shell assignment is released for the same accounts.
            if (shellCoordinator is not null)
            {
                await shellCoordinator.ReleaseAsync(sid, cancellationToken).ConfigureAwait(false);
            }
        }

        logger.LogInformation(
            "Resource {Name} removed with its grants by {Caller} ({CallerSid}), identifier {ResourceId}.",
            existing.Name, caller.DisplayName, caller.Sid, request.Id);

        return new AdminAcknowledgedResponse { Operation = "delete-resource" };
    }

    private AdminResponse ResolvePrincipal(ResolvePrincipalRequest request)
    {
        ResolvedPrincipal? principal = principals.Resolve(request.Name);
        if (principal is null)
        {
            return new AdminErrorResponse
            {
                Code = "principal-not-found",
                Message = $"'{request.Name}' does not resolve to a Windows user or group.",
            };
        }

        return new PrincipalResponse
        {
            Sid = principal.Sid,
            DisplayName = principal.DisplayName,
            Kind = principal.Kind.ToString(),
            IsUsableForAuthorization = principal.IsUsableForAuthorization,
        };
    }

    /// <summary>
    /// Confers remote access before writing the grant, and refuses to write it when that is not possible.
    /// </summary>
    /// <remarks>
    /// The ordering matters. Granting the remote-logon right goes first and a failure stops here: writing the grant
    /// row before it would leave an authorisation that names an account which could never connect, and an
    /// administrator would see a row that looks to have worked.
    /// </remarks>
    private async Task<AdminResponse> GrantAsync(GrantResourceRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        // The checks are ordered so that nothing touches remote access until the resource exists
        // and the principal resolves to something that can be authorised.
        PublishedResource? resource = await resources.FindAsync(request.ResourceId, cancellationToken).ConfigureAwait(false);
        if (resource is null)
        {
            return new AdminErrorResponse { Code = "resource-not-found", Message = $"No published resource has the identifier {request.ResourceId}." };
        }

        ResolvedPrincipal? principal = principals.Resolve(request.PrincipalName);
        if (principal is null)
        {
            return new AdminErrorResponse { Code = "principal-not-found", Message = $"'{request.PrincipalName}' does not resolve to a Windows user or group." };
        }

        // Resolving a name is not enough: only principals marked usable for authorisation reach
        // the remote-access step.
        if (!principal.IsUsableForAuthorization)
        {
            return new AdminErrorResponse { Code = "principal-not-usable", Message = $"'{principal.DisplayName}' resolves to {principal.Kind} and cannot be granted access." };
        }

        RemoteDesktopAccessResult remoteAccessResult;
        try
        {
            // This runs before anything is written. A Win32Exception means Windows refused the
            // change, and the request stops with no grant row stored.
            remoteAccessResult = await remoteAccess.EnsureAsync(principal.Sid, principal.DisplayName, cancellationToken).ConfigureAwait(false);
        }
        catch (Win32Exception refused)
        {
            logger.LogError(refused, "Could not grant Windows remote logon to {Principal} ({Sid}) while granting resource {Resource}.",
                principal.DisplayName, principal.Sid, resource.Name);
            return new AdminErrorResponse
            {
                Code = "remote-logon-adjust-failed",
                Message = $"'{principal.DisplayName}' was not granted access: Windows refused to " +
                          $"adjust the remote logon permission. {refused.Message}",
            };
        }

        // A result that is not allowed means no exception was thrown, but access still cannot be
        // granted, so nothing is written.
        if (!remoteAccessResult.IsAllowed)
        {
            // Nothing is written: an authorisation for an account that cannot log on here would mislead the console into
            // offering a connection that can only be refused.
            return new AdminErrorResponse
            {
                Code = "remote-logon-denied",
                Message = $"'{principal.DisplayName}' cannot be granted access: {remoteAccessResult.Detail}",
            };
        }

        ResourceGrant grant = new()
        {
            ResourceId = resource.Id,
            PrincipalSid = principal.Sid,
            PrincipalDisplayName = principal.DisplayName,

            // Stored at grant time, because a SID can no longer be resolved to a name once its account is deleted.
            CreatedAtUtc = time.GetUtcNow(),
        };

        await resources.GrantAsync(grant, cancellationToken).ConfigureAwait(false);
        logger.LogInformation(
            "Resource {Resource} granted to {Principal} ({Sid}), a {Kind}, by {Caller} ({CallerSid}).",
            resource.Name, principal.DisplayName, principal.Sid, principal.Kind, caller.DisplayName, caller.Sid);

        // The session-agent shell is written into the account's profile, which Windows creates only at the account's
        // first logon. A user granted an application with no profile yet is flagged, so the console can say so.
        bool needsFirstLogon = sessionAgentEnabled
            && resource.Kind == ResourceKind.Application
            && principal.Kind == PrincipalKind.User
            && shellCoordinator is not null
            && !shellCoordinator.ProfileExists(principal.Sid);

        if (needsFirstLogon)
        {
            logger.LogWarning("{Principal} ({Sid}) was granted the published application \"{Resource}\" but has no profile on this host yet. The first portal session will be REFUSED until the account signs in once over plain RDP (a desktop logon), which is what creates the profile the session-agent shell is written to.",
                principal.DisplayName, principal.Sid, resource.Name);
        }

        // The shared grant description is copied with the first-logon flag set, so only a fresh
        // grant carries it; a listing never does.
        return Describe(grant) with { PrincipalNeedsFirstLogon = needsFirstLogon };
    }

    /// <summary>
    /// Removes the grant first and the account's remote-logon permission second, and never the other way round.
    /// </summary>
    /// <remarks>
    /// The remote-logon permission is withdrawn only when the release reports that this grant was the last reason for it.
    /// </remarks>
    private async Task<AdminResponse> RevokeAsync(RevokeResourceRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        // The grant row goes first so that, when the release counts what is still granted, this
        // grant is no longer among them. Done the other way round, the release would still see
        // this grant and would never withdraw the permission.
        await resources.RevokeAsync(request.ResourceId, request.PrincipalSid, cancellationToken).ConfigureAwait(false);
        // True only when this grant was the account's last reason for remote logon; otherwise the
        // permission is left as it is.
        bool released = await remoteAccess.ReleaseAsync(request.PrincipalSid, cancellationToken).ConfigureAwait(false);

        // The session-agent shell assignment is released for the same account.
        if (shellCoordinator is not null)
        {
            await shellCoordinator.ReleaseAsync(request.PrincipalSid, cancellationToken).ConfigureAwait(false);
        }

        logger.LogInformation(
            "Grant of resource {ResourceId} to {Sid} revoked by {Caller} ({CallerSid}). Windows remote logon {RemoteLogon}.",
            request.ResourceId, request.PrincipalSid, caller.DisplayName, caller.Sid,
            released ? "was withdrawn as well, because this was the last grant and BelteRia was what granted it" : "was left as it is");

        return new AdminAcknowledgedResponse { Operation = "revoke-resource" };
    }

    private AdminResponse ListSessions()
    {
        // This node's own sessions, followed by the ones the cluster seat registry holds for other nodes. A host
        // without a registry contributes no remote sessions.
        IEnumerable<SessionResponse> local = sessions.List().Select(session => new SessionResponse
        {
            ConnectionId = session.ConnectionId,
            AccountSid = session.AccountSid,
            AccountDisplayName = session.AccountDisplayName,
            ResourceId = session.ResourceId,
            ResourceName = session.ResourceName,
            GrantedBySid = session.GrantedBySid,
            ClientAddress = session.ClientAddress,
            StartedAtUtc = session.StartedAtUtc,

            // Null where there is no cluster at all.
            Node = cluster.Role == ClusterRole.Standalone ? null : Environment.MachineName,
        });

        // Without a seat registry this contributes an empty list. Remote rows cannot be
        // disconnected from here, because Terminate acts only on this node's registry.
        IEnumerable<SessionResponse> remote = (clusterSeats?.Sessions() ?? [])
            .Select(entry => new SessionResponse
            {
                ConnectionId = entry.Session.ConnectionId,
                AccountSid = entry.Session.AccountSid,
                AccountDisplayName = entry.Session.AccountDisplayName,

                // The registry records the resource's name, not its identifier.
                ResourceId = Guid.Empty,
                ResourceName = entry.Session.ResourceName,
                GrantedBySid = null,
                ClientAddress = entry.Session.ClientAddress,
                StartedAtUtc = entry.Session.StartedAtUtc,
                Node = entry.NodeName,
                CanDisconnect = false,
            });

        // Local sessions come first, then remote ones, in the order each source returns them.
        return new SessionListResponse { Sessions = [.. local, .. remote] };
    }

    private AdminResponse DisconnectSession(DisconnectSessionRequest request, AdminCaller caller)
    {
        // Terminate removes the session from the registry. A connection identifier that is
        // unknown, or already closed, gets session-not-found.
        ActiveSession? session = sessions.Terminate(request.ConnectionId);
        if (session is null)
        {
            return SessionNotFound(request.ConnectionId);
        }

        // Logged at Warning: cutting somebody off is an operational event. Only the portal connection ends; the
        // Windows session is left running for the next launch to reconnect.
        logger.LogWarning(
            "Session {ConnectionId} of {Account} ({AccountSid}) on \"{Resource}\", open since {StartedAtUtc}, " +
            "DISCONNECTED by {Caller} ({CallerSid}). The Windows session was left running: the programs stay open and the next portal launch " +
            "reconnects it.",
            session.ConnectionId, session.AccountDisplayName, session.AccountSid, session.ResourceName, session.StartedAtUtc,
            caller.DisplayName, caller.Sid);

        return new AdminAcknowledgedResponse { Operation = "disconnect-session" };
    }

    private AdminResponse EndSession(EndSessionRequest request, AdminCaller caller)
    {
        // This uses the same Terminate as disconnect. The difference is the log-off step that
        // follows.
        ActiveSession? session = sessions.Terminate(request.ConnectionId);
        if (session is null)
        {
            return SessionNotFound(request.ConnectionId);
        }

        // The interactive Windows session is logged off only when the session carries a tag to find it by.
        int closed = session.InteractiveSessionTag is { } tag
            ? interactiveSessions.Close(session.AccountSid, [new PortalInteractiveSession(tag, session.WindowsSessionId)])
            : 0;

        logger.LogWarning(
            "Session {ConnectionId} of {Account} ({AccountSid}) on \"{Resource}\", open since {StartedAtUtc}, " +
            "ENDED by {Caller} ({CallerSid}). {Closed} Windows session(s) logged off.",
            session.ConnectionId, session.AccountDisplayName, session.AccountSid, session.ResourceName, session.StartedAtUtc,
            caller.DisplayName, caller.Sid, closed);

        // A zero means the interactive session is still there, so the tag and session id are logged for diagnosis.
        if (closed is 0)
        {
            logger.LogWarning(
                "No Windows session was logged off for {ConnectionId} of {Account}: the tag was {Tag} and the resolved session id was {SessionId}. The transport is down, but the interactive session is still there.",
                session.ConnectionId, session.AccountDisplayName, session.InteractiveSessionTag ?? "(none)", session.WindowsSessionId);
        }

        return new AdminAcknowledgedResponse { Operation = "end-session" };
    }

    private static AdminResponse SessionNotFound(string connectionId) => new AdminErrorResponse
    {
        Code = "session-not-found",
        Message = $"No active session has the connection identifier '{connectionId}'.",
    };

    /// <summary>
    /// Kind is written in lower case to match the words TryParseKind accepts, so the console can
    /// send it back unchanged.
    /// </summary>
    private static ResourceResponse Describe(PublishedResource resource) => new()
    {
        Id = resource.Id,
        Name = resource.Name,
        Kind = resource.Kind == ResourceKind.Desktop ? "desktop" : "application",
        InitialProgram = resource.InitialProgram,
        WorkingDirectory = resource.WorkingDirectory,
        StartMaximized = resource.StartMaximized,
        IsEnabled = resource.IsEnabled,
        CreatedAtUtc = resource.CreatedAtUtc,
    };

    /// <summary>
    /// The grant is resolved again for each row. A Win32Exception, or a null result, falls back to
    /// the name stored at grant time. In that case the kind is left null, because the stored row
    /// has no kind.
    /// </summary>
    private GrantResponse Describe(ResourceGrant grant)
    {
        // Resolved again for the console where possible: an account may have been renamed since the grant was
        // written. The stored name remains the fallback for deleted accounts.
        ResolvedPrincipal? resolved = null;
        try
        {
            resolved = principals.Describe(grant.PrincipalSid);
        }
        catch (Win32Exception)
        {
            // Falls back to the stored name, which is why that name is stored.
        }

        return new GrantResponse
        {
            ResourceId = grant.ResourceId,
            PrincipalSid = grant.PrincipalSid,
            PrincipalDisplayName = resolved?.DisplayName ?? grant.PrincipalDisplayName,
            PrincipalKind = resolved?.Kind.ToString(),
            CreatedAtUtc = grant.CreatedAtUtc,
        };
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace. A null input gives false rather than
    /// throwing.
    /// </summary>
    private static bool TryParseKind(string raw, out ResourceKind kind)
    {
        switch (raw?.Trim().ToLowerInvariant())
        {
            case "desktop":
                kind = ResourceKind.Desktop;
                return true;

            case "application":
                kind = ResourceKind.Application;
                return true;

            default:
                kind = default;
                return false;
        }
    }

    /// <summary>
    /// Blank and whitespace-only input becomes null, so the stores never hold an empty string.
    /// </summary>
    private static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Refuses an application whose program cannot be what the engine would run, before anything is stored.
    /// </summary>
    /// <remarks>
    /// Checking at publish time says what is wrong to the administrator, rather than to a user who later fails to
    /// open the application.
    /// </remarks>
    private static bool TryResolveProgram(string? program, out string? resolved, out AdminErrorResponse? failure)
    {
        resolved = null;

        // An empty program returns true with a null result, so the resource is stored with no
        // initial program.
        if (string.IsNullOrWhiteSpace(program))
        {
            // An empty program is not refused here.
            failure = null;
            return true;
        }

        // A rooted path such as "C:program.exe" is not fully qualified: it would resolve against a current directory.
        if (!Path.IsPathFullyQualified(program))
        {
            failure = new AdminErrorResponse
            {
                Code = "initial-program-not-absolute",
                Message = $"\"{program}\" is a relative path. The engine would resolve it against its own working directory, " +
                          "which belongs to nobody, so an application needs an absolute path.",
            };
            return false;
        }

        string full;
        try
        {
            // The path is already fully qualified here; GetFullPath only normalises it, for
            // example collapsing "..". It can still throw on characters or lengths the platform
            // rejects.
            full = Path.GetFullPath(program);
        }
        catch (Exception reason) when (reason is ArgumentException or NotSupportedException or PathTooLongException)
        {
            failure = new AdminErrorResponse { Code = "initial-program-unusable", Message = $"\"{program}\" is not a usable path: {reason.Message}" };
            return false;
        }

        // The directory check runs first, because File.Exists is false for a directory. Without
        // it, a directory would be reported as not found instead of as a directory.
        if (Directory.Exists(full))
        {
            failure = new AdminErrorResponse
            {
                Code = "initial-program-is-a-directory",
                Message = $"\"{full}\" is a directory, not a program. Publish the executable inside it.",
            };
            return false;
        }

        // This checks the file only at publish time. A file removed later is not caught here.
        if (!File.Exists(full))
        {
            failure = new AdminErrorResponse
            {
                Code = "initial-program-not-found",
                Message = $"\"{full}\" does not exist on this host. A typo here would only surface when a user tried to open the session.",
            };
            return false;
        }

        resolved = full;
        failure = null;
        return true;
    }

    private AdminResponse IssuePrintAgentCode(AdminCaller caller)
    {
        // The code is tied to the issuing administrator's SID. How long it stays valid comes from
        // the store's default lifetime, and the response reports that value truncated to whole
        // minutes.
        string code = enrollmentCodes.Issue(caller.Sid);

        logger.LogInformation("{Caller} issued a print agent enrollment code, valid for {Minutes} minutes.",
            caller, EnrollmentCodeStore.DefaultLifetime.TotalMinutes);
        return new PrintAgentCodeResponse
        {
            Code = code,
            MinutesValid = (int)EnrollmentCodeStore.DefaultLifetime.TotalMinutes,
        };
    }

    private async Task<AdminResponse> ListPrintAgentsAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<PrintAgent> agents = await printAgents.ListAsync(cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if two live connections report the same AgentId, and the whole
        // listing then fails.
        Dictionary<string, ConnectedPrintAgent> connected = connectedPrintAgents.List()
            .ToDictionary(agent => agent.AgentId, StringComparer.Ordinal);

        return new PrintAgentListResponse
        {
            Agents = new List<PrintAgentResponse>(agents
                .OrderBy(agent => agent.Revoked)
                .ThenByDescending(agent => agent.LastSeenAtUtc ?? agent.EnrolledAtUtc)
                .Select(agent => new PrintAgentResponse
                {
                    Id = agent.Id,
                    MachineName = agent.MachineName,
                    EnrolledAtUtc = agent.EnrolledAtUtc,
                    EnrolledBySid = agent.EnrolledBySid,
                    LastSeenAtUtc = agent.LastSeenAtUtc,
                    Revoked = agent.Revoked,
                    IsConnected = connected.ContainsKey(agent.Id),
                    PrinterCount = connected.TryGetValue(agent.Id, out ConnectedPrintAgent? live) ? live.Printers.Count : 0,
                })),
        };
    }

    /// <summary>
    /// Revokes an agent and ends a connection that is already open, rather than letting it keep working until it
    /// next reconnects.
    /// </summary>
    private async Task<AdminResponse> RevokePrintAgentAsync(RevokePrintAgentRequest request, AdminCaller caller, CancellationToken cancellationToken)
    {
        // The stored revocation comes first; false means the identifier is unknown, and no
        // connection is touched.
        bool revoked = await printAgents.RevokeAsync(request.AgentId, cancellationToken).ConfigureAwait(false);
        if (!revoked)
        {
            return new AdminErrorResponse { Code = "print-agent-not-found", Message = $"No print agent has the identifier '{request.AgentId}'." };
        }

        ConnectedPrintAgent? live = connectedPrintAgents.Find(request.AgentId);
        // A live connection is cut immediately. Otherwise it could keep working until it
        // reconnected and was refused.
        live?.Connection.Disconnect("This agent was revoked in the console.");

        logger.LogWarning("Print agent {AgentId} revoked by {Caller} ({CallerSid}). It {WasConnected}.",
            request.AgentId, caller.DisplayName, caller.Sid, live is null ? "was not connected" : "was connected and has been disconnected");

        return new AdminAcknowledgedResponse { Operation = "revoke-print-agent" };
    }

    private SessionResponse Describe(ActiveSession session) => new()
    {
        ConnectionId = session.ConnectionId,
        AccountSid = session.AccountSid,
        AccountDisplayName = session.AccountDisplayName,
        ResourceId = session.ResourceId,
        ResourceName = session.ResourceName,
        GrantedBySid = session.GrantedBySid,
        ClientAddress = session.ClientAddress,
        StartedAtUtc = session.StartedAtUtc,
        Node = cluster.Role == ClusterRole.Standalone ? null : Environment.MachineName,
    };
}
