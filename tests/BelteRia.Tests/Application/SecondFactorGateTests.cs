/*
 * Checks LocalSecondFactorGate.InspectAsync against a manual clock, an in-memory settings store
 * and a fake registration store. The verdict depends on the mode, on whether the account is
 * enrolled and on the code given. A code is accepted only once, because the store keeps the last
 * accepted time step. Repeated wrong codes lock the account until time moves on, and a secret that
 * cannot be read yields CouldNotVerify. Each test starts at 59 s in Required mode with nothing
 * enrolled.
 */
using System.Text;
using BelteRia.Application.Security;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Security;

namespace BelteRia.Tests.Application;

public sealed class SecondFactorGateTests
{
    // RFC 6238 SHA-1 secret; at T = 59 s the code is 287082, at T = 1111111109 s it is 081804.
    private static readonly byte[] Secret = Encoding.ASCII.GetBytes("12345678901234567890");
    private static readonly WindowsAccount Ana = new() { Sid = "S-1-5-21-1-2-3-1001", SamAccountName = "ana" };

    /// <summary>
    /// Time steps are 30 s long, so 59 s falls in step 1, which is the step the single-use test
    /// expects to find stored.
    /// </summary>
    private readonly ManualClock clock = new() { Now = DateTimeOffset.FromUnixTimeSeconds(59) };
    private readonly FakeSettings settings = new();
    private readonly FakeStore store = new();

    private LocalSecondFactorGate Gate() => new(store, settings, clock);

    private void Enrol() => store.Registrations[Ana.Sid] = new SecondFactorRegistration
    {
        Sid = Ana.Sid, AccountDisplayName = "ana", Secret = Secret, EnrolledAtUtc = DateTimeOffset.UnixEpoch,
    };

    /// <summary>
    /// Disabled allows any code. Optional lets an unenrolled account through, while Required sends
    /// it to enrol. A blank code counts as missing, and spaces around a correct code are ignored.
    /// </summary>
    [Theory]
    [InlineData(SecondFactorMode.Disabled, false, null, SecondFactorVerdict.Allowed)]
    [InlineData(SecondFactorMode.Disabled, true, "000000", SecondFactorVerdict.Allowed)]
    [InlineData(SecondFactorMode.Optional, false, null, SecondFactorVerdict.Allowed)]
    [InlineData(SecondFactorMode.Required, false, "287082", SecondFactorVerdict.MustEnrol)]
    [InlineData(SecondFactorMode.Optional, true, " ", SecondFactorVerdict.Missing)]
    [InlineData(SecondFactorMode.Required, true, "287083", SecondFactorVerdict.Incorrect)]
    [InlineData(SecondFactorMode.Required, true, " 287082 ", SecondFactorVerdict.Allowed)]
    public async Task Verdict_follows_mode_enrolment_and_code(SecondFactorMode mode, bool enrolled, string? code, SecondFactorVerdict expected)
    {
        settings.Mode = mode;
        if (enrolled)
        {
            Enrol();
        }

        Assert.Equal(expected, await Gate().InspectAsync(Ana, code));
    }

    [Fact]
    public async Task A_code_is_accepted_once_and_its_step_recorded()
    {
        Enrol();
        var gate = Gate();

        Assert.Equal(SecondFactorVerdict.Allowed, await gate.InspectAsync(Ana, "287082"));
        Assert.Equal(1, store.Registrations[Ana.Sid].LastAcceptedStep);
        // The same code in the same step: TryAcceptStepAsync accepts only a step above the stored
        // one, so the replay is Incorrect.
        Assert.Equal(SecondFactorVerdict.Incorrect, await gate.InspectAsync(Ana, "287082"));
        // The stored secret bytes are still the original ones after a successful check.
        Assert.Equal(Secret, store.Registrations[Ana.Sid].Secret);
    }

    [Fact]
    public async Task Repeated_failures_lock_the_account_out_until_the_window_passes()
    {
        Enrol();
        var gate = Gate();

        // MaximumFailures minus one wrong codes each give Incorrect, and the next failure gives
        // LockedOut; with a maximum of 5, for example, four codes are Incorrect and the fifth is
        // LockedOut.
        for (var attempt = 1; attempt < LocalSecondFactorGate.MaximumFailures; attempt++)
        {
            Assert.Equal(SecondFactorVerdict.Incorrect, await gate.InspectAsync(Ana, "000000"));
        }

        Assert.Equal(SecondFactorVerdict.LockedOut, await gate.InspectAsync(Ana, "000000"));
        // Once the account is locked, even the correct code for the current step is refused.
        Assert.Equal(SecondFactorVerdict.LockedOut, await gate.InspectAsync(Ana, "287082"));

        // Jumping to 1111111109 s, which is step 37037036, ends the lockout window, and that step
        // lies above step 1, so the code for it passes.
        clock.Now = DateTimeOffset.FromUnixTimeSeconds(1111111109);
        Assert.Equal(SecondFactorVerdict.Allowed, await gate.InspectAsync(Ana, "081804"));
    }

    [Fact]
    public async Task An_unreadable_secret_cannot_verify()
    {
        store.Unreadable = true;

        Assert.Equal(SecondFactorVerdict.CouldNotVerify, await Gate().InspectAsync(Ana, "287082"));
        // No registration is stored, yet a lookup that throws still counts as enrolled.
        Assert.True(await Gate().IsEnrolledAsync(Ana.Sid));
    }

    private sealed class FakeSettings : ISecondFactorSettingsStore
    {
        public SecondFactorMode Mode { get; set; } = SecondFactorMode.Required;

        public Task<SecondFactorMode> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Mode);

        public Task SaveAsync(SecondFactorMode mode, CancellationToken cancellationToken = default)
        {
            Mode = mode;
            return Task.CompletedTask;
        }
    }

    /// <summary>Behaves as the SQLite store: a fresh copy of the secret per read, steps only forward.</summary>
    private sealed class FakeStore : ISecondFactorStore
    {
        public Dictionary<string, SecondFactorRegistration> Registrations { get; } = [];

        public bool Unreadable { get; set; }

        public Task<SecondFactorRegistration?> FindAsync(string sid, CancellationToken cancellationToken = default)
        {
            if (Unreadable)
            {
                throw new SecretProtectionException("protected elsewhere");
            }

            // Returns a record holding a copied secret array, so changes the gate makes to what it
            // reads do not reach Registrations.
            return Task.FromResult(Registrations.TryGetValue(sid, out var found) ? found with { Secret = [.. found.Secret] } : null);
        }

        public Task SaveAsync(SecondFactorRegistration registration, CancellationToken cancellationToken = default)
        {
            Registrations[registration.Sid] = registration;
            return Task.CompletedTask;
        }

        public Task<bool> TryAcceptStepAsync(string sid, long step, DateTimeOffset usedAtUtc, CancellationToken cancellationToken = default)
        {
            // Strictly greater: an unknown sid, or a step equal to or below LastAcceptedStep, is
            // refused, which makes each step usable only once.
            var accepted = Registrations.TryGetValue(sid, out var found) && found.LastAcceptedStep < step;
            if (accepted)
            {
                Registrations[sid] = found! with { LastAcceptedStep = step, LastUsedAtUtc = usedAtUtc };
            }

            return Task.FromResult(accepted);
        }

        public Task<bool> RemoveAsync(string sid, CancellationToken cancellationToken = default) =>
            Task.FromResult(Registrations.Remove(sid));

        public Task<IReadOnlyList<SecondFactorEnrollment>> ListAsync(CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }
}
