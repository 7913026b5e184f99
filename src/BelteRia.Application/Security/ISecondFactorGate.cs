using BelteRia.Domain.Identity;
using BelteRia.Domain.Security;

namespace BelteRia.Application.Security;

/// <summary>
/// The second factor at sign-in: whether one is asked for, who has one, and whether a code is
/// right. A standalone or control node answers from its own stores; an access node asks its
/// control node.
/// </summary>
public interface ISecondFactorGate
{
    /// <summary>Judges <paramref name="code"/> for an account whose password was already accepted.</summary>
    Task<SecondFactorVerdict> InspectAsync(WindowsAccount account, string? code, CancellationToken cancellationToken = default);

    Task<SecondFactorMode> ModeAsync(CancellationToken cancellationToken = default);

    Task<bool> IsEnrolledAsync(string sid, CancellationToken cancellationToken = default);

    Task EnrolAsync(SecondFactorRegistration registration, CancellationToken cancellationToken = default);
}
