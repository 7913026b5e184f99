using BelteRia.Domain.Identity;

namespace BelteRia.Service.Licensing;

/// <summary>
/// Decides whether the licence lets an account start a new session.
/// </summary>
public interface ISessionAdmission
{
    Task<SessionAdmissionResult> EvaluateAsync(WindowsAccount account, CancellationToken cancellationToken);
}

/// <summary>
/// The admission's answer; <see cref="Reason"/> says why, for the log.
/// </summary>
public sealed record SessionAdmissionResult(bool Admitted, string? Reason);
