/*
 * Stores a secret value as text under a key, with its origin and its creation and last-update
 * times.
 */
namespace BelteRia.Infrastructure.Persistence;

public sealed class ProtectedSecret
{
    public required string Key { get; set; }

    public required string ProtectedValue { get; set; }

    public required string Origin { get; set; }

    public required DateTimeOffset CreatedAtUtc { get; set; }

    public required DateTimeOffset UpdatedAtUtc { get; set; }
}
