/*
 * Registers three sessions, two under one SID and one under another, and checks the renewal
 * telemetry captured from them: distinct accounts, all sessions, a well-formed integrity
 * measurement, the machine name, and off Windows the Unavailable evidence.
 */
using BelteRia.Licensing.Protocol;
using BelteRia.Service.Licensing;
using BelteRia.Service.Sessions;

namespace BelteRia.Tests.ServiceLicensing;

public sealed class HostRenewalTelemetryProviderTests
{
    [Fact]
    public async Task CountsAccountsAndSessionsAndMeasuresTheServiceAsBothRequestBuildersDemand()
    {
        var sessions = new ActiveSessionRegistry();
        foreach (var (connection, sid) in new[] { ("c1", "S-1-5-21-1-1001"), ("c2", "S-1-5-21-1-1001"), ("c3", "S-1-5-21-1-1002") })
        {
            sessions.Register(LicensedSessionAdmissionTests.Session(connection, sid), new CancellationTokenSource());
        }

        var telemetry = await new HostRenewalTelemetryProvider(sessions).CaptureAsync(default);

        // Users are distinct SIDs: c1 and c2 share one, so three sessions count as two users.
        Assert.Equal((2UL, 3UL), (telemetry.ReportedConcurrentUsers, telemetry.ReportedActiveSessions));
        Assert.True(IntegrityMeasurement.IsValid(telemetry.IntegrityMeasurementHex), telemetry.IntegrityMeasurementHex);
        Assert.Equal(Environment.MachineName, telemetry.Hostname);
        if (!OperatingSystem.IsWindows())
        {
            Assert.Same(PlatformEvidence.Unavailable, telemetry.Evidence);
        }
    }
}
