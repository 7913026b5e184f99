namespace BelteRia.Domain.Sessions;

/// <summary>
/// Tells the next session of a principal which program to open instead of the desktop. Its
/// freshness is judged by whoever consumes it, from <see cref="IssuedAtUtc"/>.
/// </summary>
public sealed record ShellSessionMarker
{
    public required string PrincipalSid { get; init; }

    /// <summary>The program to start; null for the desktop.</summary>
    public string? ProgramPath { get; init; }

    public bool StartMaximized { get; init; }

    public required DateTimeOffset IssuedAtUtc { get; init; }
}
