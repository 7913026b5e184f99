using System.Collections.Concurrent;
using System.Security.Cryptography;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Security;

namespace BelteRia.Application.Security;

/// <summary>
/// The second factor checked on this node, from its own enrolments and settings.
/// </summary>
/// <remarks>
/// A code is accepted once: the store records the accepted step and refuses it or any earlier one
/// after that. Wrong and replayed codes count against the account; after
/// <see cref="MaximumFailures"/> of them within <see cref="LockoutWindow"/> of the first, every
/// attempt is refused as LockedOut until the window has passed. The count is kept in memory.
/// </remarks>
public sealed class LocalSecondFactorGate : ISecondFactorGate
{
    /// <summary>Wrong codes allowed within <see cref="LockoutWindow"/> before the account is locked out.</summary>
    public const int MaximumFailures = 5;

    /// <summary>How long failures count, from the first one, and so how long a lockout lasts at most.</summary>
    private static TimeSpan LockoutWindow { get; } = TimeSpan.FromMinutes(15);

    private readonly ISecondFactorStore store;
    private readonly ISecondFactorSettingsStore settings;
    private readonly TimeProvider time;
    private readonly ConcurrentDictionary<string, Failures> failures = new(StringComparer.OrdinalIgnoreCase);

    public LocalSecondFactorGate(
        ISecondFactorStore store,
        ISecondFactorSettingsStore settings,
        TimeProvider? timeProvider = null)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        time = timeProvider ?? TimeProvider.System;
    }

    public async Task<SecondFactorVerdict> InspectAsync(
        WindowsAccount account,
        string? code,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);

        var mode = await settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (mode == SecondFactorMode.Disabled)
        {
            return SecondFactorVerdict.Allowed;
        }

        SecondFactorRegistration? registration;
        try
        {
            registration = await store.FindAsync(account.Sid, cancellationToken).ConfigureAwait(false);
        }
        catch (SecretProtectionException)
        {
            return SecondFactorVerdict.CouldNotVerify;
        }

        if (registration is null)
        {
            return mode == SecondFactorMode.Optional ? SecondFactorVerdict.Allowed : SecondFactorVerdict.MustEnrol;
        }

        try
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return SecondFactorVerdict.Missing;
            }

            var now = time.GetUtcNow();
            if (IsLockedOut(account.Sid, now))
            {
                return SecondFactorVerdict.LockedOut;
            }

            if (TimeBasedOneTimePassword.TryVerify(
                    registration.Secret,
                    code.Trim(),
                    TimeBasedOneTimePassword.StepAt(now),
                    out var acceptedStep)
                && await store.TryAcceptStepAsync(account.Sid, acceptedStep, now, cancellationToken).ConfigureAwait(false))
            {
                failures.TryRemove(account.Sid, out _);
                return SecondFactorVerdict.Allowed;
            }

            return RecordFailure(account.Sid, now) >= MaximumFailures
                ? SecondFactorVerdict.LockedOut
                : SecondFactorVerdict.Incorrect;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(registration.Secret);
        }
    }

    public Task<SecondFactorMode> ModeAsync(CancellationToken cancellationToken = default) =>
        settings.LoadAsync(cancellationToken);

    public async Task<bool> IsEnrolledAsync(string sid, CancellationToken cancellationToken = default)
    {
        SecondFactorRegistration? registration;
        try
        {
            registration = await store.FindAsync(sid, cancellationToken).ConfigureAwait(false);
        }
        catch (SecretProtectionException)
        {
            // The enrolment is there even though this machine cannot read its secret.
            return true;
        }

        if (registration is null)
        {
            return false;
        }

        CryptographicOperations.ZeroMemory(registration.Secret);
        return true;
    }

    public Task EnrolAsync(SecondFactorRegistration registration, CancellationToken cancellationToken = default) =>
        store.SaveAsync(registration, cancellationToken);

    private bool IsLockedOut(string sid, DateTimeOffset now) =>
        failures.TryGetValue(sid, out var recorded)
        && now - recorded.FirstAtUtc < LockoutWindow
        && recorded.Count >= MaximumFailures;

    /// <returns>How many failures now count against the account.</returns>
    private int RecordFailure(string sid, DateTimeOffset now) =>
        failures.AddOrUpdate(
            sid,
            _ => new Failures(1, now),
            (_, previous) => now - previous.FirstAtUtc < LockoutWindow
                ? previous with { Count = previous.Count + 1 }
                : new Failures(1, now)).Count;

    private sealed record Failures(int Count, DateTimeOffset FirstAtUtc);
}
