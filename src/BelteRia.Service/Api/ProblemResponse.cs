using BelteRia.Domain.Identity;

namespace BelteRia.Service.Api;

/// <summary>
/// Uniform refusals.  A caller never learns *why* a login failed, whether a
/// name exists, or whether a ticket ever did — each refusal carries only a
/// short code for the page to map onto its own wording.
/// </summary>
public sealed record ProblemResponse
{
    public required string Code { get; init; }

    public static ProblemResponse InvalidCredentials { get; } =
        new() { Code = "auth.invalid" };

    public static ProblemResponse MalformedRequest { get; } =
        new() { Code = "request.malformed" };

    public static ProblemResponse TooManyAttempts { get; } =
        new() { Code = "auth.throttled" };

    public static ProblemResponse SessionExpired { get; } =
        new() { Code = "session.expired" };

    public static ProblemResponse SecondFactorRequired { get; } =
        new() { Code = "auth.totp.required" };

    public static ProblemResponse SecondFactorInvalid { get; } =
        new() { Code = "auth.totp.invalid" };

    public static ProblemResponse SecondFactorEnrolmentPending { get; } =
        new() { Code = "auth.totp.enrol" };

    public static ProblemResponse SecondFactorUnavailable { get; } =
        new() { Code = "totp.unavailable" };

    public static ProblemResponse SecondFactorEnrolmentExpired { get; } =
        new() { Code = "totp.enrol.expired" };

    public static ProblemResponse ForPasswordChange(PasswordChangeOutcome outcome) => new()
    {
        Code = outcome switch
        {
            PasswordChangeOutcome.WrongCurrentPassword => "password.current.invalid",
            PasswordChangeOutcome.PolicyRejected       => "password.policy",
            PasswordChangeOutcome.NotAllowed           => "password.notallowed",
            PasswordChangeOutcome.AccountNotFound      => "password.account",
            _                                          => "password.failed"
        }
    };
}
