using BelteRia.Licensing.State;
using BelteRia.Licensing.Time;

namespace BelteRia.Tests.Licensing;

/// <summary>The clock's rollback protection, the renewal schedule and the verdicts that need no lease.</summary>
public sealed class LicensingTimeTests
{
    private static readonly DateTimeOffset Mark = LicensingRig.Now;

    [Theory]
    [InlineData(-60, 0, TimeContinuity.Broken)]     // wall clock behind the persisted mark
    [InlineData(60, 60, TimeContinuity.Plausible)]
    public void EffectiveTimeNeverGoesBelowThePersistedMark(int wallMinutes, int expectedMinutes, TimeContinuity continuity)
    {
        // The second mark is the persisted high-water mark. Effective time never drops below it:
        // with the wall clock at Mark − 60 min it stays at Mark and reports Broken.
        var clock = new LicensingClock(new ManualTime(Mark.AddMinutes(wallMinutes)), new ManualMonotonicClock(),
            new AuthenticatedTimeState(DateTimeOffset.MinValue, Mark));

        Assert.Equal(new EffectiveTime(Mark.AddMinutes(expectedMinutes), continuity), clock.Read());
    }

    [Fact]
    public void AServerAnchorAdvancesWithTheMonotonicClockAndIgnoresReplays()
    {
        var wall = new ManualTime(Mark);
        var monotonic = new ManualMonotonicClock { Elapsed = TimeSpan.FromSeconds(10) };
        // The clock starts with no server anchor.
        var clock = new LicensingClock(wall, monotonic, AuthenticatedTimeState.None);
        Assert.Null(clock.LastAuthenticatedServerTime);

        clock.RecordAuthenticatedServerTime(Mark.AddHours(2));
        clock.RecordAuthenticatedServerTime(Mark.AddHours(1)); // a delayed or replayed answer
        wall.Now = Mark.AddDays(-1);
        monotonic.Elapsed = TimeSpan.FromSeconds(70);

        // The anchor Mark + 2h was recorded at 10 s of monotonic time. At 70 s it reads Mark + 2h
        // + 1 min, whatever the wall clock says.
        Assert.Equal(new EffectiveTime(Mark.AddHours(2).AddMinutes(1), TimeContinuity.Anchored), clock.Read());
        Assert.Equal(Mark.AddHours(2), clock.LastAuthenticatedServerTime);
        // The state keeps the last server time and the high-water mark, which is what a restart
        // gets back.
        Assert.Equal(new AuthenticatedTimeState(Mark.AddHours(2), Mark.AddHours(2).AddMinutes(1)), clock.State);

        // A new process starts from the persisted marks, without the anchor: the wall clock is behind.
        var restarted = new LicensingClock(wall, new ManualMonotonicClock(), clock.State);
        // After a restart, monotonic time is zero and the wall clock is a day behind. Effective
        // time holds at the persisted mark and reports Broken.
        Assert.Equal(new EffectiveTime(Mark.AddHours(2).AddMinutes(1), TimeContinuity.Broken), restarted.Read());
    }

    [Fact]
    public void NormalRenewalLandsUpToFiveMinutesBeforeRefreshAfter()
    {
        // With ratio 0.5 the renewal lands 2.5 minutes before refresh-after. Due means at or after
        // that instant.
        var schedule = RenewalSchedule.ScheduleNormalRenewal(Mark, new FixedJitter(0.5));

        Assert.Equal(new RenewalScheduleState(0, Mark.AddMinutes(-2.5)), schedule);
        Assert.False(schedule.IsDue(Mark.AddMinutes(-3)));
        Assert.True(schedule.IsDue(Mark.AddMinutes(-2.5)));
        // The initial schedule is due at any time, even DateTimeOffset.MinValue.
        Assert.True(RenewalScheduleState.Initial.IsDue(DateTimeOffset.MinValue));
    }

    [Theory]
    [InlineData(0, 0.0, null, 15)]       // first failure: half of 30 s
    [InlineData(0, 0.5, null, 22.5)]
    [InlineData(2, 0.0, null, 60)]       // third failure: half of 2 min
    [InlineData(7, 0.0, null, 1800)]     // eighth failure: half of the 1 h cap
    [InlineData(500, 0.5, null, 2700)]
    [InlineData(3, 0.0, 600, 600)]       // the server's Retry-After wins
    [InlineData(3, 0.0, -5, 0)]          // and is never negative
    public void TransientFailuresBackOffExponentiallyWithJitter(int failures, double ratio, int? retryAfter, double expectedSeconds)
    {
        // Delay = b × (0.5 + ratio / 2). Here b = 30 s, doubled per earlier failure and capped at
        // 1 h. For example, 500 failures at ratio 0.5 give 1800 + 900 = 2700 s, so huge counts
        // stay at the cap.
        var next = RenewalSchedule.RecordTransientFailure(new RenewalScheduleState(failures, Mark), Mark,
            retryAfter is { } s ? TimeSpan.FromSeconds(s) : null, new FixedJitter(ratio));

        Assert.Equal(failures + 1, next.ConsecutiveTransientFailures);
        Assert.Equal(Mark.AddSeconds(expectedSeconds), next.NotBefore);
    }

    [Theory]
    [InlineData(LicenseOverrideKind.Deactivated, false, LicenseState.Deactivated)]
    [InlineData(LicenseOverrideKind.Revoked, true, LicenseState.Deactivated)]
    public void SignedRefusalsWinAndAdmitNoNewSessions(LicenseOverrideKind kind, bool deactivated, LicenseState expected)
    {
        // The deactivated flag outranks even a signed Revoked.
        var status = LicenseStateMachine.Evaluate(null, new EffectiveTime(Mark, TimeContinuity.Anchored),
            new SignedRefusalOverride(kind, "why"), deactivated);

        Assert.Equal(new LicenseStatus(expected, false, "why", Mark, TimeContinuity.Anchored, null), status);
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Any other spelling classifies as Unknown.
    /// </summary>
    [Theory]
    [InlineData("account_suspended", LicenseOverrideKind.Suspended)]
    [InlineData("subscription_revoked", LicenseOverrideKind.Revoked)]
    [InlineData("installation_deactivated", LicenseOverrideKind.Deactivated)]
    [InlineData("subscription_ended", LicenseOverrideKind.Expired)]
    [InlineData("client_version_unsupported", LicenseOverrideKind.UpdateRequired)]
    [InlineData("Account_Suspended", LicenseOverrideKind.Unknown)]
    public void RefusalReasonsMapExactly(string reason, LicenseOverrideKind kind) =>
        Assert.Equal(kind, SignedRefusalReasons.Classify(reason));
}
