using System.Linq;
using BelteRia.Domain.Printing;
using BelteRia.Guacamole;
using BelteRia.Printing.Protocol;

namespace BelteRia.Service.Printing;

/// <summary>
/// Decides which print agent, if any, a session's printing is bound to.
///
/// The browser proposes an agent id. If that agent is connected, has published printers, and the
/// account has confirmed the binding (or confirms it now), the session gets that agent and its
/// acceptable printers, with the default printer first. Otherwise the session gets no printers at all.
/// </summary>
public sealed class SessionPrintBindingResolver : ISessionPrintBindings
{
    private readonly ConnectedPrintAgents connected;
    private readonly IPrintAgentBindingStore bindings;
    private readonly PrintBindingBroker broker;
    private readonly ILogger<SessionPrintBindingResolver> logger;

    public SessionPrintBindingResolver(
        ConnectedPrintAgents connected,
        IPrintAgentBindingStore bindings,
        PrintBindingBroker broker,
        ILogger<SessionPrintBindingResolver> logger)
    {
        this.connected = connected;
        this.bindings = bindings;
        this.broker = broker;
        this.logger = logger;
    }

    public async Task<SessionPrintBinding?> ResolveAsync(
        string? proposedAgentId,
        string accountSid,
        string accountDisplayName,
        CancellationToken cancellationToken = default)
    {
        // With no proposal the session has no printing, and nothing is logged.
        if (string.IsNullOrWhiteSpace(proposedAgentId))
        {
            return null;
        }

        var agent = connected.Find(proposedAgentId);
        if (agent is null)
        {
            logger.LogWarning(
                "The browser asked for print agent {AgentId}, which is not connected. "
                + "The session opens without printers.",
                proposedAgentId);

            return null;
        }

        if (agent.Printers.Count == 0)
        {
            logger.LogInformation(
                "Print agent {AgentId} (\"{MachineName}\") is connected but has published no printers. "
                + "The session opens without printers.",
                agent.AgentId,
                agent.MachineName);

            return null;
        }

        var confirmed = await bindings
            .IsConfirmedAsync(agent.AgentId, accountSid, cancellationToken)
            .ConfigureAwait(false);

        if (!confirmed)
        {
            var outcome = await broker
                .AskAsync(agent.Connection, accountDisplayName, cancellationToken)
                .ConfigureAwait(false);

            // Any outcome other than Allowed stores nothing, so the account is asked again next
            // time.
            if (outcome != BindingOutcome.Allowed)
            {
                return null;
            }

            // Stored so that later sessions of this account skip the prompt for this agent.
            await bindings.ConfirmAsync(agent.AgentId, accountSid, cancellationToken).ConfigureAwait(false);
        }

        // The printer names are filtered only after the binding is confirmed, so a confirmation
        // can be stored even when no name turns out acceptable.
        var acceptable = agent.Printers
            .Where(printer => PrinterNameRule.IsAcceptable(printer.Name))
            .ToArray();

        if (acceptable.Length == 0)
        {
            logger.LogWarning(
                "Print agent {AgentId} published {Count} printer(s) and none of the names were acceptable. "
                + "The session opens without printers.",
                agent.AgentId,
                agent.Printers.Count);

            return null;
        }

        // OrderByDescending on a bool puts true first, and the sort is stable, so the other
        // printers keep their published order. A printer's position in this list is the device
        // index that stream filenames name.
        var printers = acceptable
            .OrderByDescending(printer => printer.IsDefault)
            .Select(printer => printer.Name)
            .ToArray();

        logger.LogInformation(
            "Session of {Account} bound to print agent {AgentId} (\"{MachineName}\") with {Count} printer(s); "
            + "the default is \"{Default}\".",
            accountDisplayName,
            agent.AgentId,
            agent.MachineName,
            printers.Length,
            printers[0]);

        return new SessionPrintBinding(agent.Connection, printers);
    }
}

/// <summary>
/// Takes a session's PDF print streams out of the instruction flow and sends each finished job to the
/// printer its filename names. A job that cannot go to the agent is delivered to the browser instead.
/// </summary>
public sealed class SessionPrintRouter
{
    private const string FilenamePrefix = "print-job.";
    private const string FilenameSuffix = ".pdf";
    private const string LegacyFilename = "print-job.pdf";
    private const int Limit = 64 * 1024 * 1024;

    private readonly IPrintAgentConnection agent;
    private readonly IReadOnlyList<string> printersByDevice;
    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, Task> sendToBrowser;
    private readonly PrintJobTracker tracker;
    private readonly string connectionId;
    private readonly ILogger logger;

    private readonly Dictionary<string, Collecting> open = new(StringComparer.Ordinal);
    private readonly List<Collecting> completed = [];

    /// <param name="printersByDevice">
    /// The session's printer list. A stream's filename carries an <i>index</i> into this list, not a name.
    /// </param>
    public SessionPrintRouter(
        IPrintAgentConnection agent,
        IReadOnlyList<string> printersByDevice,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task> sendToBrowser,
        PrintJobTracker tracker,
        string connectionId,
        ILogger logger)
    {
        this.agent = agent;
        this.printersByDevice = printersByDevice;
        this.sendToBrowser = sendToBrowser;
        this.tracker = tracker;
        this.connectionId = connectionId;
        this.logger = logger;
    }

    /// <summary>
    /// Looks at an instruction and decides whether it belongs to a print job. Returns <c>true</c> when
    /// the instruction must not be forwarded to the browser, because it is one.
    /// </summary>
    public bool Withhold(GuacamoleStreamInstruction instruction, ReadOnlySpan<byte> frame)
    {
        var instructionBytes = frame.Slice(instruction.InstructionStart, instruction.ByteLength);

        switch (instruction.Opcode)
        {
            case "file":
                // Only PDF streams are taken out; other files pass through to the browser.
                if (instruction.MediaType != "application/pdf")
                {
                    return false;
                }

                // The raw form is kept so that it can be forwarded untouched if the job cannot go to
                // the agent.
                var collecting = new Collecting(instruction.StreamIndex);
                // Raw is kept for every PDF stream, including ones that later overflow or fail to
                // decode.
                collecting.Raw.Write(instructionBytes);
                open[instruction.StreamIndex] = collecting;

                return true;

            case "blob":
                if (!open.TryGetValue(instruction.StreamIndex, out var receiving))
                {
                    // A blob or end for a stream that is not being collected is forwarded
                    // unchanged.
                    return false;
                }

                receiving.Raw.Write(instructionBytes);
                AppendPayload(receiving, frame, instruction);

                return true;

            case "end":
                if (!open.Remove(instruction.StreamIndex, out var finished))
                {
                    return false;
                }

                finished.Raw.Write(instructionBytes);
                completed.Add(finished);

                return true;

            default:
                return false;
        }
    }

    /// <summary>Whether a stream is being collected right now.</summary>
    public bool IsRouting(string streamIndex) => open.ContainsKey(streamIndex);

    /// <summary>
    /// Sends every completed job to the printer its filename names.
    /// </summary>
    public async Task DispatchAsync(CancellationToken cancellationToken)
    {
        if (completed.Count == 0)
        {
            return;
        }

        // The list is emptied before the first await, so each completed job is taken by exactly
        // one dispatch.
        var batch = completed.ToArray();
        completed.Clear();

        foreach (var job in batch)
        {
            try
            {
                await DispatchOneAsync(job, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // One bad document must not take the session down.
                logger.LogError(
                    ex,
                    "Session {ConnectionId}: routing a print job failed. The session continues, "
                    + "and the document is being delivered to the browser.",
                    connectionId);

                try
                {
                    await sendToBrowser(job.Raw.ToArray(), cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception delivery)
                {
                    logger.LogWarning(
                        delivery,
                        "Session {ConnectionId}: the document could not be delivered to the browser "
                        + "either, and was lost.",
                        connectionId);
                }
            }
            finally
            {
                // Disposed on success and on failure alike. Any fallback still pending holds its
                // own byte copy.
                job.Dispose();
            }
        }
    }

    private async Task DispatchOneAsync(Collecting job, CancellationToken cancellationToken)
    {
        // The fallback delivers the raw instructions to the browser.
        var raw = job.Raw.ToArray();
        Task Fallback(CancellationToken token) => sendToBrowser(raw, token);

        // Raw still holds every blob, so the browser receives the whole document even though the
        // PDF copy stopped growing.
        if (job.Overflowed)
        {
            logger.LogWarning(
                "Session {ConnectionId}: a print job passed {Limit} bytes and was not sent to the agent. "
                + "Delivering it to the browser instead.",
                connectionId,
                Limit);

            await Fallback(cancellationToken).ConfigureAwait(false);
            return;
        }

        var printer = ResolvePrinter(job.StreamIndex, job.Raw);
        if (printer is null)
        {
            await Fallback(cancellationToken).ConfigureAwait(false);
            return;
        }

        var pdf = job.Pdf.ToArray();
        // The "n" format gives 32 hex digits with no hyphens.
        var jobId = Guid.NewGuid().ToString("n");

        // Register before sending, so that no answer can arrive before its job is known.
        tracker.Register(jobId, Fallback);

        try
        {
            await agent.SendJobAsync(
                new GatewayMessage
                {
                    Kind = "job",
                    JobId = jobId,
                    Printer = printer,
                    Bytes = pdf.Length
                },
                pdf,
                cancellationToken).ConfigureAwait(false);

            logger.LogInformation(
                "Session {ConnectionId}: print job {JobId} ({Bytes} bytes) went to agent {AgentId} for \"{Printer}\".",
                connectionId,
                jobId,
                pdf.Length,
                agent.AgentId,
                printer);
        }
        catch (Exception ex)
        {
            // Registered already, so completing it as failed delivers the document once and keeps the
            // sweep from delivering it again.
            logger.LogWarning(
                ex,
                "Session {ConnectionId}: print job {JobId} could not be sent to agent {AgentId}. "
                + "Delivering it to the browser instead.",
                connectionId,
                jobId,
                agent.AgentId);

            // CompleteAsync removes the entry and runs the fallback once. If the sweep has already
            // removed it, this returns false and nothing is delivered again.
            await tracker
                .CompleteAsync(jobId, printed: false, "The agent could not be reached.", cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the device id out of the stream's filename, <c>print-job.N.pdf</c>, and returns the printer
    /// at that index in the session's printer list. A filename without a device id, or with an index
    /// outside the list, yields no printer.
    /// </summary>
    private string? ResolvePrinter(string streamIndex, MemoryStream raw)
    {
        var filename = ReadFilename(raw);

        if (filename is null)
        {
            logger.LogWarning(
                "Session {ConnectionId}: print stream {StreamIndex} announced no filename, so there is "
                + "no way to tell which printer it came from.",
                connectionId,
                streamIndex);

            return null;
        }

        // Checked before the pattern, because "print-job.pdf" has no device-id part. At 13
        // characters it would also fail the length check.
        if (string.Equals(filename, LegacyFilename, StringComparison.Ordinal))
        {
            // A filename without a device id can only be routed when there is a single printer.
            if (printersByDevice.Count == 1)
            {
                return printersByDevice[0];
            }

            logger.LogWarning(
                "Session {ConnectionId}: print stream {StreamIndex} announced the legacy name \"{Filename}\", "
                + "which carries no device id, and this session published {Count} printers. There is no "
                + "way to tell which one it came from.",
                connectionId,
                streamIndex,
                filename,
                printersByDevice.Count);

            return null;
        }

        // The length check rejects a name with no digits between prefix and suffix.
        // "print-job..pdf" is 14 characters, exactly 10 + 4.
        if (filename.Length <= FilenamePrefix.Length + FilenameSuffix.Length
            || !filename.StartsWith(FilenamePrefix, StringComparison.Ordinal)
            || !filename.EndsWith(FilenameSuffix, StringComparison.Ordinal))
        {
            logger.LogWarning(
                "Session {ConnectionId}: print stream {StreamIndex} announced \"{Filename}\", which does "
                + "not carry a device id.",
                connectionId,
                streamIndex,
                filename);

            return null;
        }

        var digits = filename[FilenamePrefix.Length..^FilenameSuffix.Length];

        // int.TryParse with default styles also accepts a sign and surrounding spaces. The range
        // check leaves only indexes that exist in the list.
        if (!int.TryParse(digits, out var index) || index < 0 || index >= printersByDevice.Count)
        {
            logger.LogWarning(
                "Session {ConnectionId}: print stream {StreamIndex} named device \"{Device}\", which is "
                + "not one of the {Count} printers this session published.",
                connectionId,
                streamIndex,
                digits,
                printersByDevice.Count);

            return null;
        }

        return printersByDevice[index];
    }

    /// <summary>
    /// Reads the filename from the stream's <c>file</c> instruction: the fourth element, after the
    /// opcode, the stream index and the mimetype. Each element is written as <c>length</c> <c>.</c>
    /// <c>value</c> followed by a separator.
    ///
    /// Returns null rather than throwing, because the input is untrusted and a bad length is a data
    /// problem, not a bug.
    /// </summary>
    private static string? ReadFilename(MemoryStream raw)
    {
        // The buffer can be larger than the written data, so it is cut to Length to avoid reading
        // unused capacity.
        ReadOnlySpan<byte> all = raw.GetBuffer().AsSpan(0, (int)raw.Length);
        var argument = 0;
        var cursor = 0;

        while (cursor < all.Length)
        {
            var dot = all[cursor..].IndexOf((byte)'.');

            // -1 means there is no dot left and 0 means an empty length prefix. Both end the
            // parse.
            if (dot <= 0)
            {
                return null;
            }

            if (!int.TryParse(System.Text.Encoding.ASCII.GetString(all.Slice(cursor, dot)), out var length)
                || length < 0)
            {
                return null;
            }

            var contentStart = cursor + dot + 1;

            if (contentStart + length > all.Length)
            {
                return null; // running off the end of what we have collected
            }

            // Element 3 is the fourth, counting opcode 0, stream index 1 and mimetype 2. Example:
            // in "4.file,1.3,15.application/pdf,15.print-job.2.pdf;" it returns "print-job.2.pdf".
            if (argument == 3)
            {
                return System.Text.Encoding.UTF8.GetString(all.Slice(contentStart, length));
            }

            // The + 1 skips the comma or semicolon that ends the value.
            cursor = contentStart + length + 1; // past the value and its separator
            argument++;
        }

        return null;
    }

    /// <summary>
    /// Decodes a <c>blob</c>'s base64 payload and adds it to the job's PDF copy. A job whose payload is
    /// not valid base64, or that passes the size limit, is marked as overflowed.
    /// </summary>
    private void AppendPayload(Collecting target, ReadOnlySpan<byte> frame, GuacamoleStreamInstruction instruction)
    {
        // Once overflowed, later blobs are not decoded; their raw instructions are still collected
        // by Withhold.
        if (target.Overflowed || instruction.PayloadLength <= 0)
        {
            return;
        }

        var payload = frame.Slice(instruction.PayloadStart, instruction.PayloadLength);

        // Four base64 characters carry three bytes, so this is a ceiling: it cannot come up short.
        var decoded = new byte[(payload.Length / 4 * 3) + 3];

        if (!Convert.TryFromBase64Chars(AsChars(payload), decoded, out var written))
        {
            logger.LogWarning(
                "Session {ConnectionId}: a print blob was not valid base64. "
                + "The job is going to the browser instead.",
                connectionId);

            target.Overflowed = true;
            return;
        }

        // Limit is 64 * 1024 * 1024 = 67,108,864 bytes. It is checked before writing, so Pdf never
        // exceeds it.
        if (target.Pdf.Length + written > Limit)
        {
            target.Overflowed = true;
            return;
        }

        target.Pdf.Write(decoded, 0, written);
    }

    /// <summary>
    /// Widens ASCII bytes to chars.
    /// </summary>
    private static ReadOnlySpan<char> AsChars(ReadOnlySpan<byte> ascii)
    {
        var chars = new char[ascii.Length];

        for (var i = 0; i < ascii.Length; i++)
        {
            // Each byte becomes the char of the same value. Bytes above 127 become chars that
            // base64 decoding rejects.
            chars[i] = (char)ascii[i];
        }

        return chars;
    }

    /// <summary>
    /// One print stream's raw instructions and its decoded PDF bytes.
    /// </summary>
    private sealed class Collecting : IDisposable
    {
        public Collecting(string streamIndex)
        {
            StreamIndex = streamIndex;
            Raw = new MemoryStream();
            Pdf = new MemoryStream();
        }

        public string StreamIndex { get; }
        public MemoryStream Raw { get; }
        public MemoryStream Pdf { get; }
        public bool Overflowed { get; set; }

        public void Dispose()
        {
            Raw.Dispose();
            Pdf.Dispose();
        }
    }
}
