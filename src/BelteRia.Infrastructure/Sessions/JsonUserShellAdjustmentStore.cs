/*
 * Keeps per-principal shell adjustment records as one JSON array in a single file. Each public
 * method takes the gate, reads the whole file, and writers rewrite the whole list through a
 * temporary file that is then moved over the journal. Records are keyed by PrincipalSid, compared
 * case-insensitively. A missing, empty or unparsable file reads as an empty list.
 */
using BelteRia.Domain.Sessions;

using System.Text.Json;

namespace BelteRia.Infrastructure.Sessions;

/// <summary>
/// JSON-file implementation of <see cref="IUserShellAdjustmentStore"/>. Thread-safe inside the
/// process through a semaphore; durable enough for startup/logon/process-lifecycle recovery
/// across service restarts and host reboots.
/// </summary>
public sealed class JsonUserShellAdjustmentStore : IUserShellAdjustmentStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly string path;
    /// <summary>
    /// Single-count gate held around every read and every read-modify-write, so RecordAsync and
    /// ForgetAsync on this instance never interleave and drop each other's changes.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public JsonUserShellAdjustmentStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        this.path = filePath;
    }

    public async Task<IReadOnlyList<UserShellAdjustment>> ListAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadAllAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<UserShellAdjustment?> FindAsync(string principalSid, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await ReadAllAsync(cancellationToken).ConfigureAwait(false);
            // The SID match ignores case, so an upper-case and a lower-case form of the same SID
            // find the same entry.
            return entries.FirstOrDefault(entry => string.Equals(entry.PrincipalSid, principalSid, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task RecordAsync(UserShellAdjustment adjustment, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(adjustment);
        ArgumentException.ThrowIfNullOrWhiteSpace(adjustment.PrincipalSid);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = (await ReadAllAsync(cancellationToken).ConfigureAwait(false)).ToList();
            // This uses the same case-insensitive match as FindAsync and ForgetAsync. When the
            // principal already has an entry, the method returns before WriteAllAsync, so the file
            // is not rewritten.
            if (entries.Any(entry => string.Equals(entry.PrincipalSid, adjustment.PrincipalSid, StringComparison.OrdinalIgnoreCase)))
            {
                // First observation wins; later adjustments are no-ops.
                return;
            }

            entries.Add(adjustment);
            await WriteAllAsync(entries, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task ForgetAsync(string principalSid, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await ReadAllAsync(cancellationToken).ConfigureAwait(false);
            var remaining = entries
                .Where(entry => !string.Equals(entry.PrincipalSid, principalSid, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The file is rewritten only if an entry was actually removed. Forgetting an unknown
            // SID leaves the file untouched and does not create it when it is missing.
            if (remaining.Count != entries.Count)
            {
                await WriteAllAsync(remaining, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<IReadOnlyList<UserShellAdjustment>> ReadAllAsync(CancellationToken cancellationToken)
    {
        // Reads never create the file. A journal that has not been written yet simply yields no
        // entries.
        if (!File.Exists(this.path))
        {
            return Array.Empty<UserShellAdjustment>();
        }

        try
        {
            var bytes = await File.ReadAllBytesAsync(this.path, cancellationToken).ConfigureAwait(false);
            if (bytes.Length == 0)
            {
                return Array.Empty<UserShellAdjustment>();
            }

            // A file holding the JSON literal null deserializes to null and becomes an empty list.
            // I/O errors are not caught here and reach the caller.
            return JsonSerializer.Deserialize<List<UserShellAdjustment>>(bytes, SerializerOptions)
                ?? new List<UserShellAdjustment>();
        }
        catch (JsonException)
        {
            // A corrupt journal self-heals: there is no settings blob recorded by a corrupt
            // entry, so losing it means startup recovery simply has nothing to restore.
            return Array.Empty<UserShellAdjustment>();
        }
    }

    private async Task WriteAllAsync(
        IReadOnlyList<UserShellAdjustment> adjustments,
        CancellationToken cancellationToken)
    {
        // GetDirectoryName gives an empty string for a bare file name. In that case no directory
        // is created and the file lands in the current directory.
        var directory = Path.GetDirectoryName(this.path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(adjustments, SerializerOptions);
        // The list is written to the temporary file first and then moved over the journal with
        // overwrite. A failure during the write therefore leaves the previous journal whole
        // instead of truncated, and a leftover temporary file is overwritten by the next write.
        var temporary = this.path + ".tmp";
        await File.WriteAllBytesAsync(temporary, bytes, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, this.path, overwrite: true);
    }
}
