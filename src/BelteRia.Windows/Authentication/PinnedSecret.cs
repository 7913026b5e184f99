using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace BelteRia.Windows.Authentication;

/// <summary>
/// A null-terminated copy of a password in memory the collector never moves, zeroed on dispose,
/// so it can be handed to Windows without ever becoming a managed string.
/// </summary>
internal sealed class PinnedSecret : IDisposable {
    private readonly char[] buffer;

    public PinnedSecret(ReadOnlySpan<char> secret) {
        buffer = GC.AllocateArray<char>(secret.Length + 1, pinned: true);
        secret.CopyTo(buffer);
    }

    /// <summary>The address of the first character.</summary>
    public IntPtr Pointer => Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);

    public void Dispose() => CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(buffer.AsSpan()));
}
