namespace BelteRia.Domain.Sessions;

/// <summary>
/// An account whose Windows shell this service replaced, with the shell it had before, so the
/// change can be reverted.
/// </summary>
public sealed record UserShellAdjustment
{
    public required string PrincipalSid { get; init; }

    public required string PrincipalDisplayName { get; init; }

    /// <summary>The shell the account had; null when it used the default.</summary>
    public string? OriginalShell { get; init; }

    public required DateTimeOffset AppliedAtUtc { get; init; }
}
