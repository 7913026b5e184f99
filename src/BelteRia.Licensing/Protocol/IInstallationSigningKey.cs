namespace BelteRia.Licensing.Protocol;

/// <summary>The installation's Ed25519 key, offered as a signing service only.</summary>
public interface IInstallationSigningKey
{
    /// <summary>The raw 32-byte public key.</summary>
    ReadOnlyMemory<byte> PublicKey { get; }

    /// <summary>The 64-byte Ed25519 signature over <paramref name="message"/>.</summary>
    byte[] Sign(ReadOnlySpan<byte> message);
}
