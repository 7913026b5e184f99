/*
 * Holds an admin failure as a required message key with optional detail text.
 */
namespace BelteRia.AdminConsole.Services;

public sealed record AdminFailure
{
    /// <summary>
    /// Must be set when the record is created.
    /// </summary>
    public required string MessageKey { get; init; }

    public string? Detail { get; init; }
}
