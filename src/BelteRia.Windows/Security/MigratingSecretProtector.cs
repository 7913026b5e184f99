using BelteRia.Domain.Security;

namespace BelteRia.Windows.Security;

/// <summary>
/// Reads values in the prefix-tagged format under either scheme: <see cref="TpmSecretProtector"/>
/// for the current prefix, the wrapped legacy protector for the prior one.
/// Protection is always TPM sealing.
/// </summary>
public sealed class MigratingSecretProtector : ISecretProtector {
    private readonly ISecretProtector sealing;
    private readonly ISecretProtector legacy;

    /// <param name="sealing">The TPM-backed protector — produces every new value.</param>
    /// <param name="legacy">
    /// The prior protector. Read-only under this wrapper: legacy-tagged values route here.
    /// </param>
    public MigratingSecretProtector(
        ISecretProtector sealing,
        ISecretProtector legacy) {
        ArgumentNullException.ThrowIfNull(sealing);
        ArgumentNullException.ThrowIfNull(legacy);

        this.sealing = sealing;
        this.legacy = legacy;
    }

    /// <inheritdoc/>
    public string Protect(ReadOnlySpan<byte> plaintext) => sealing.Protect(plaintext);

    /// <inheritdoc/>
    public byte[] Unprotect(string protectedValue) {
        // Any value not carrying the TPM prefix, including an unrecognised or empty one, goes to
        // the legacy protector, which decides whether it can read it.
        if (!TpmSecretProtector.Owns(protectedValue)) {
            return legacy.Unprotect(protectedValue);
        }

        return sealing.Unprotect(protectedValue);
    }

}
