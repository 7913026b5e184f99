using System;

namespace BelteRia.Infrastructure.Licensing
{
    /// <summary>
    /// Installation-scoped identity with its key pair. The private key is held
    /// only in protected form.
    /// </summary>
    /// <param name="InstallationId">Installation identifier.</param>
    /// <param name="PublicKey">Public key bytes.</param>
    /// <param name="ProtectedPrivateKey">Private key protected at rest.</param>
    /// <param name="CreatedAtUtc">UTC timestamp of identity creation.</param>
    public sealed record InstallationIdentity(
        string InstallationId,
        ReadOnlyMemory<byte> PublicKey,
        string ProtectedPrivateKey,
        DateTimeOffset CreatedAtUtc);
}
