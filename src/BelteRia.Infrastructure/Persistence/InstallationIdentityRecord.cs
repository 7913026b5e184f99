/*
 * Holds one row, fixed at id 1, with the installation's identifier, its base64url public key, its
 * private-key text and its creation time.
 */
namespace BelteRia.Infrastructure.Persistence;

public sealed class InstallationIdentityRecord
{
    public const int SingletonId = 1;

    public int Id { get; set; } = SingletonId;

    public required string InstallationId { get; set; }

    public required string PublicKeyBase64Url { get; set; }

    public required string ProtectedPrivateKey { get; set; }

    public required DateTimeOffset CreatedAtUtc { get; set; }
}
