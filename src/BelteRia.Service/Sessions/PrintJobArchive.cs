/*
 * Collects each print job's base64 chunks per stream index, decoded into an in-memory buffer, and
 * writes the finished job to a timestamped file in the configured directory. Open starts a buffer
 * for a stream index, Append decodes chunks into it, and Close removes the entry and saves it
 * unless it was abandoned or is empty. Dispose releases buffers that were never closed, without
 * saving them. Once a job is abandoned by invalid base64, the size cap or an exception, its later
 * chunks are ignored. Decode and save failures are logged rather than thrown.
 */
using Microsoft.Extensions.Logging;

namespace BelteRia.Service.Sessions;

/// <summary>
/// Keeps a copy of every submitted print job on this host for diagnosis: a job
/// captured here and absent from the spool went wrong after delivery, a job
/// that never arrived went wrong before it.
/// </summary>
/// <remarks>
/// Bounded: a single job above the limit is dropped from the copy (the job
/// itself is delivered regardless — the archive is diagnostic, never gating).
/// </remarks>
internal sealed class PrintJobArchive : IDisposable
{
    /// <summary>
    /// The cap is 67,108,864 bytes per job, counted over all of its decoded chunks together.
    /// </summary>
    private const int MaximumBytes = 64 * 1024 * 1024;

    private readonly string directory;
    private readonly string connectionId;
    private readonly ILogger logger;
    /// <summary>
    /// Holds one entry per stream index, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, Collecting> open = new(StringComparer.Ordinal);

    public PrintJobArchive(string directory, string connectionId, ILogger logger)
    {
        this.directory = directory;
        this.connectionId = connectionId;
        this.logger = logger;
    }

    /// <summary>
    /// An index that is already present gets a fresh buffer, and the abandoned flag starts cleared.
    /// </summary>
    public void Open(string streamIndex, string? name) => open[streamIndex] = new Collecting(name);

    public void Append(string streamIndex, ReadOnlySpan<byte> base64)
    {
        // Chunks for an index that was never opened, or whose copy is already abandoned, are
        // dropped without logging.
        if (!open.TryGetValue(streamIndex, out var job) || job.Abandoned)
        {
            return;
        }

        try
        {
            // Every 4 base64 characters decode to at most 3 bytes, so 8 characters need at most 6
            // bytes and this allocates 9. Each chunk is decoded on its own, so it must be valid
            // base64 by itself.
            var bytes = new byte[(base64.Length / 4 * 3) + 3];
            if (!Convert.TryFromBase64Chars(AsChars(base64), bytes, out var written))
            {
                job.Abandoned = true;
                logger.LogWarning(
                    "Session {ConnectionId}: a print blob was not valid base64 and the diagnostic copy of this job was abandoned.",
                    this.connectionId);

                return;
            }

            // The check includes the incoming chunk: a job holding 67,108,860 bytes that receives
            // 6 more is abandoned, and its earlier bytes are not saved either.
            if (job.Data.Length + written > MaximumBytes)
            {
                job.Abandoned = true;
                logger.LogWarning(
                    "Session {ConnectionId}: a print job exceeded {Limit} bytes and its diagnostic copy was abandoned. The job itself was delivered.",
                    this.connectionId,
                    MaximumBytes);

                return;
            }

            job.Data.Write(bytes, 0, written);
        }
        catch (Exception ex)
        {
            job.Abandoned = true;
            logger.LogWarning(
                ex,
                "Session {ConnectionId}: could not accumulate a print blob for diagnosis.",
                this.connectionId);
        }
    }

    public void Close(string streamIndex)
    {
        // Removing the entry first means it is gone even when saving is skipped or fails.
        if (!open.Remove(streamIndex, out var job))
        {
            return;
        }

        // Disposing here frees the buffer on every return path, including the early return for an
        // abandoned or empty job.
        using (job)
        {
            if (job.Abandoned || job.Data.Length == 0)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(this.directory);
                var stamp = DateTimeOffset.UtcNow
                    .ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);

                var path = Path.Combine(this.directory, stamp + "-" + Safe(job.Name));
                File.WriteAllBytes(path, job.Data.ToArray());

                logger.LogInformation(
                    "Session {ConnectionId}: saved a {Bytes}-byte copy of print job \"{Name}\" to {Path} for diagnosis.",
                    this.connectionId,
                    job.Data.Length,
                    job.Name ?? "(sem nome)",
                    path);
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    ex,
                    "Session {ConnectionId}: could not save the diagnostic copy of a print job. The job itself was delivered.",
                    this.connectionId);
            }
        }
    }

    public void Dispose()
    {
        foreach (var job in this.open.Values)
        {
            job.Dispose();
        }

        this.open.Clear();
    }

    /// <summary>
    /// Characters other than ASCII letters, digits, '-', '.' and '_' become '_'. The name gets
    /// ".pdf" unless it already ends with it in any case, so "Relatório final" becomes
    /// "Relat_rio_final.pdf".
    /// </summary>
    private static string Safe(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "impressao.pdf";
        }

        var builder = new System.Text.StringBuilder(name.Length);
        foreach (var ch in name)
        {
            _ = builder.Append(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '_');
        }

        var safe = builder.ToString();
        return safe.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? safe : safe + ".pdf";
    }

    /// <summary>
    /// Base64 travels as ASCII, so widening to chars is exact for the bytes
    /// the codec can have produced.
    /// </summary>
    private static ReadOnlySpan<char> AsChars(ReadOnlySpan<byte> ascii)
    {
        // Widens each byte to the char with the same value, copying into a new array on every
        // call.
        var chars = new char[ascii.Length];
        for (var index = 0; index < ascii.Length; index++)
        {
            chars[index] = (char)ascii[index];
        }

        return chars;
    }

    /// <summary>
    /// Holds one job's name, its decoded bytes and whether its copy was abandoned; disposing it
    /// releases the buffer.
    /// </summary>
    private sealed class Collecting : IDisposable
    {
#pragma warning disable CA2213 // Disposed by the owning archive: it iterates its own collection.
        private readonly MemoryStream data;
#pragma warning restore CA2213

        public Collecting(string? name)
        {
            this.Name = name;
            this.data = new MemoryStream();
        }

        public string? Name { get; }

        public MemoryStream Data => this.data;

        public bool Abandoned { get; set; }

        public void Dispose() => this.data.Dispose();
    }
}
