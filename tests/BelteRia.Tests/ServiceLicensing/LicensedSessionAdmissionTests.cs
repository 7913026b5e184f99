/*
 * Tests LicensedSessionAdmission against a fixed licence status, a registry of live sessions and a
 * fixed set of local administrators. With an active licence an account is admitted while a seat is
 * free, and an account already holding a session takes no new seat. With a licence that admits
 * nothing, only listed administrators get through, and the reason names the licence state.
 */
using BelteRia.Domain.Identity;
using BelteRia.Licensing.State;
using BelteRia.Licensing.Time;
using BelteRia.Service.Licensing;
using BelteRia.Service.Sessions;

namespace BelteRia.Tests.ServiceLicensing;

/// <summary>Admission by the licence's concurrent users, and the service door when the licence admits nothing.</summary>
public sealed class LicensedSessionAdmissionTests
{
    private const string Administrator = "S-1-5-21-1-500";
    private const string Ana = "S-1-5-21-1-1001";
    private const string Bruno = "S-1-5-21-1-1002";

    [Theory]
    [InlineData(2UL, Ana, true)]    // one seat taken (Bruno), one free
    [InlineData(1UL, Ana, false)]   // the only seat is Bruno's
    [InlineData(1UL, Bruno, true)]  // a second session of a seated account takes no seat
    [InlineData(0UL, Bruno, true)]
    public async Task LicenceAdmitsWhileASeatIsFree(ulong allocated, string sid, bool admitted)
    {
        var sessions = new ActiveSessionRegistry();
        // Bruno holds two sessions but one seat, so one seat is taken in every case.
        sessions.Register(Session("c1", Bruno), new CancellationTokenSource());
        sessions.Register(Session("c2", Bruno), new CancellationTokenSource());

        // An active licence that admits sessions, with the case's number of seats allocated.
        var result = await Admission(Status(LicenseState.Active, admits: true, allocated), sessions).EvaluateAsync(Account(sid), default);

        Assert.Equal(admitted, result.Admitted);
        // A reason is given whether or not the account is admitted.
        Assert.NotNull(result.Reason);
    }

    [Theory]
    [InlineData(Administrator, true)]
    [InlineData(Ana, false)]
    public async Task WithoutALicenceOnlyLocalAdministratorsGetThroughTheServiceDoor(string sid, bool admitted)
    {
        // Ten seats are allocated, yet the suspended licence admits no session, so seats do not
        // decide here.
        var status = Status(LicenseState.Suspended, admits: false, allocated: 10) with { ManagerReason = "account_suspended" };

        var result = await Admission(status, new ActiveSessionRegistry()).EvaluateAsync(Account(sid), default);

        Assert.Equal(admitted, result.Admitted);
        // The reason joins the licence state with the manager's reason in parentheses.
        Assert.Contains("Suspended (account_suspended)", result.Reason);
    }

    private static LicensedSessionAdmission Admission(LicenseStatus status, ActiveSessionRegistry sessions) =>
        new(new FixedStatus(status), sessions, new Administrators(Administrator));

    private static LicenseStatus Status(LicenseState state, bool admits, ulong? allocated) =>
        new(state, admits, null, DateTimeOffset.UnixEpoch, TimeContinuity.Plausible, allocated);

    private static WindowsAccount Account(string sid) => new() { Sid = sid, SamAccountName = sid };

    /// <summary>
    /// Shared with the telemetry test, which registers sessions built here.
    /// </summary>
    internal static ActiveSession Session(string connectionId, string sid) => new()
    {
        ConnectionId = connectionId,
        AccountSid = sid,
        AccountDisplayName = sid,
        ResourceId = Guid.Empty,
        ResourceName = "Desktop",
        ClientAddress = "127.0.0.1",
        StartedAtUtc = DateTimeOffset.UnixEpoch,
    };

    private sealed class FixedStatus(LicenseStatus status) : ILicenseStatusSource
    {
        public Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default) => Task.FromResult(status);
    }

    private sealed class Administrators(params string[] sids) : ILocalAdministrators
    {
        public bool Contains(WindowsAccount account) => sids.Contains(account.Sid);
    }
}
