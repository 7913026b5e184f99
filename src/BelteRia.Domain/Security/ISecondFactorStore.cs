namespace BelteRia.Domain.Security;

/// <summary>
/// Only the mode: whether a second factor is off, offered or demanded. Individual enrollments live
/// in ISecondFactorStore.
/// </summary>
public interface ISecondFactorSettingsStore
{
    Task<SecondFactorMode> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(SecondFactorMode mode, CancellationToken cancellationToken = default);
}

/// <summary>
/// The enrollments themselves, keyed by the principal's SID — the one identifier a
/// Windows account keeps through rename and domain change, and the same key reconcile's
/// clean-away already keys on. A user who leaves the group therefore loses their
/// enrollment without anyone asking, which is the cleanup that has to be impossible to
/// forget, because an orphaned seed protects nothing and is still on the machine.
/// </summary>
public interface ISecondFactorStore
{
    /// <summary>
    /// Keyed by SID, so an account keeps its enrollment through rename and domain change.
    /// </summary>
    Task<SecondFactorRegistration?> FindAsync(string sid, CancellationToken cancellationToken = default);
    Task SaveAsync(SecondFactorRegistration registration, CancellationToken cancellationToken = default);

    /// <summary>
    /// The whole refusal — step reuse, repeated failures, the lockout window — and the
    /// recording of a refusal in one statement. Reading the row, deciding elsewhere and
    /// writing back would leave a window a burst of guesses slips through: the read and
    /// the write cannot be one atomic step in SQLite, but one UPDATE's own WHERE clause
    /// can be the only judgment that ever matters.
    ///
    /// <para>Returns whether the claim won. False with a present row is a concurrent
    /// claimer or a reused step; false with a missing row is reconcile having removed
    /// the enrollment between the sign-in's check and this write.</para>
    /// </summary>
    Task<bool> TryAcceptStepAsync(string sid, long step, DateTimeOffset usedAtUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns whether a row was removed; false when the SID had no enrollment.
    /// </summary>
    Task<bool> RemoveAsync(string sid, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists every enrollment, for administration and for reconcile's clean-away by SID.
    /// </summary>
    Task<IReadOnlyList<SecondFactorEnrollment>> ListAsync(CancellationToken cancellationToken = default);
}
