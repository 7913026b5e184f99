using BelteRia.Domain.Sessions;

using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace BelteRia.Infrastructure.Sessions;

/// <summary>
/// File-backed hand-off channel. The service writes one JSON marker file per pending Named Pipe
/// CONNECTION principal into a protected directory (ACL: service/SYSTEM full, administrators
/// full, the PRINCIPAL read); the launched session instance reconstructs its identity from that
/// marker. File-per-principal keeps writes atomic (temp + move) and makes ClearAsync trivially
/// correct even across a service crash — a leaked file is self-cleaning on the instance's first
/// CONNECTION. Windows-only, like the rest of the host side.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FileShellSessionMarkerStore : IShellSessionMarkerStore
{
    private const string FileSuffix = ".marker";

    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = false };

    private readonly string directory;

    /// <param name="directory">Absolute path of the protected store directory (created as needed with the hardened ACL).</param>
    public FileShellSessionMarkerStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        this.directory = directory;
    }

    /// <inheritdoc />
    public async Task WriteAsync(ShellSessionMarker marker, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(marker);
        ArgumentException.ThrowIfNullOrWhiteSpace(marker.PrincipalSid);

        EnsureDirectory();
        var path = PathFor(marker.PrincipalSid);
        // The temp file sits beside the target, so the move stays within one directory and a
        // reader sees either the previous marker or the complete new one.
        var temporary = path + ".tmp";

        var payload = JsonSerializer.SerializeToUtf8Bytes(marker, SerializerOptions);
        await File.WriteAllBytesAsync(temporary, payload, cancellationToken).ConfigureAwait(false);
        try
        {
            // Hardening before the move means the marker only appears under its final name already
            // carrying the per-principal ACL. A malformed SID string throws here, and the catch
            // removes the temp file.
            Harden(temporary, marker.PrincipalSid);
            // With overwrite set, a re-arm for the same principal replaces a pending, unconsumed
            // marker instead of failing.
            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            TryDelete(temporary);
            throw;
        }
    }

    /// <inheritdoc />
    public Task<ShellSessionMarker?> ConsumeAsync(string principalSid, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);

        var path = PathFor(principalSid);
        try
        {
            if (!File.Exists(path))
            {
                return Task.FromResult<ShellSessionMarker?>(null);
            }

            var bytes = File.ReadAllBytes(path);
            // Consume-and-delete: the marker authorises exactly one session instance, never a
            // second one — a re-launch or a kiosk restart must re-arm and launch again.
            TryDelete(path);
            // The bytes are already in memory, so the file is gone before parsing. A payload of
            // JSON null yields null, the same as no marker.
            return Task.FromResult<ShellSessionMarker?>(JsonSerializer.Deserialize<ShellSessionMarker>(bytes, SerializerOptions));
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // A corrupt or unreadable marker self-heals as "absent" instead of wedging the
            // principal's next connection — the session instance then carries no identity, so
            // the handler's Active enforcement locks out (deny-by-default), and dispose clears.
            TryDelete(path);
            return Task.FromResult<ShellSessionMarker?>(null);
        }
    }

    /// <inheritdoc />
    public Task ClearAsync(string principalSid, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);
        TryDelete(PathFor(principalSid));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The SID string plus ".marker" is the file name, so write, consume and clear for one
    /// principal all address the same file.
    /// </summary>
    private string PathFor(string principalSid) => Path.Combine(this.directory, principalSid + FileSuffix);

    /// <summary>Directory ACL, protected (no inheritance from the data directory): LocalSystem + Administrators full control, interactive users read-only — an unprivileged kiosk user can never forge a marker (and so a grant) by writing a file.</summary>
    private void EnsureDirectory()
    {
        // An existing directory gets the ACL below as well, so one that was pre-created, or left
        // by a crash between its creation and the ACL, is hardened before a marker lands in it.
        var info = Directory.CreateDirectory(this.directory);
        var security = new DirectorySecurity();
        // Protection without preserved inheritance drops every inherited entry, so the three rules
        // below are the complete list.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        // AuthenticatedUsers = the locally logged-on KIOSK user (any local logon on this
        // single-purpose host), not the shell-scoped principal: the directory level only
        // bounds who may see the mechanism, the per-principal FILE ACL below is what binds a
        // hand-off to its one principal.
        var authenticatedUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
        // The LocalSystem and Administrators rules flow down to subfolders and files. The
        // Authenticated Users rule carries InheritanceFlags.None and so covers the directory
        // itself only.
        const InheritanceFlags Inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        security.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, Inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, Inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(authenticatedUsers, FileSystemRights.ReadAndExecute, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
        info.SetAccessControl(security);
    }

    /// <summary>Per-principal file ACL: LocalSystem + Administrators full control, the principal read-only. Combined with the directory ACL this lets only the target principal's session instance observe its own hand-off.</summary>
    private static void Harden(string path, string principalSid)
    {
        var security = new FileSecurity();
        // Inherited entries are dropped here too, so nothing granted on the directory reaches the
        // file beyond these three rules.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var principal = new SecurityIdentifier(principalSid);
        security.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(principal, FileSystemRights.Read, AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(security);
    }

    private static void TryDelete(string path)
    {
        try
        {
            // File.Delete does not throw for a missing file, so clearing a principal with no
            // marker is a no-op.
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A payload that cannot be removed is tolerated: it is one small file in a
            // LocalSystem-owned directory, and the next successful hand-off for the same
            // principal overwrites it atomically.
        }
    }
}
