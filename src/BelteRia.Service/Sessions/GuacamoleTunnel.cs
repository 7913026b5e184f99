using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelteRia.Guacamole;
using BelteRia.Service.Configuration;
using BelteRia.Service.Printing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BelteRia.Service.Sessions;

/// <summary>
/// Carries one browser connection over guacd's own protocol: the browser speaks WebSockets, guacd speaks that protocol over a stream.
/// </summary>
public sealed class GuacamoleTunnel
{
    /// <summary>Instructions the browser sends to set up the connection and must never repeat mid-stream.</summary>
    private static readonly HashSet<string> HandshakeOnly = new(StringComparer.Ordinal)
    {
        "select",
        "connect",
        "video",
        "image",
        "timezone",
        "name",
    };

    /// <summary>How long a close handshake is allowed to wait for the other side's answer before the tunnel is simply abandoned.</summary>
    private static readonly TimeSpan CloseHandshakeTimeout = TimeSpan.FromSeconds(5);

    private readonly ILogger<GuacamoleTunnel> logger;

    private readonly IOptionsMonitor<BelteRiaOptions> options;

    private readonly PrintJobTracker printJobs;

    public GuacamoleTunnel(ILogger<GuacamoleTunnel> logger, IOptionsMonitor<BelteRiaOptions> options, PrintJobTracker printJobs)
    {
        this.logger = logger;
        this.options = options;
        this.printJobs = printJobs;
    }

    /// <summary>Whether an instruction belongs to the browser's opening handshake and must not reach the engine after it.</summary>
    internal static bool IsHandshakeOnly(string opcode) => HandshakeOnly.Contains(opcode);

    /// <summary>
    /// Carries the connection in both directions until the browser or the engine lets go.
    /// </summary>
    /// <param name="socket">The browser's side. Closed with the close status of what ended the relay.</param>
    /// <param name="engine">Guacamole's instructions.</param>
    /// <param name="connectionId">Traceable nowhere but in the log.</param>
    /// <param name="statusWhenCancelled">
    /// The Guacamole close status to put on the socket when cancellation ends the relay.
    /// </param>
    /// <param name="printBinding">
    /// Recreates the browser's print job through the agent. Without it print streams are relayed to the browser unchanged.
    /// </param>
    public async Task<RelayOutcome> RelayAsync(
        WebSocket socket,
        Stream engine,
        string connectionId,
        int statusWhenCancelled = GuacamoleStatus.ServerError,
        SessionPrintBinding? printBinding = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(socket);
        ArgumentNullException.ThrowIfNull(engine);

        // Ends the other direction once either pump has let go.
        using var stopEngine = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Both pumps write to the engine; one write at a time.
        using var engineWrite = new SemaphoreSlim(1, 1);

        // Print jobs are copied to disk for diagnosis only when a directory is configured.
        var diagnosticsDirectory = options.CurrentValue.Sessions.PrintJobDiagnosticDirectory;
        // The archive lives for the whole relay and is disposed only after both pumps have been
        // awaited below, so no pump writes to a disposed archive.
        using var archive = string.IsNullOrWhiteSpace(diagnosticsDirectory)
            ? null
            : new PrintJobArchive(diagnosticsDirectory, connectionId, logger);
        if (archive is not null)
        {
            logger.LogInformation(
                "Session {ConnectionId}: print jobs will also be copied to {Directory} for diagnosis.",
                connectionId,
                diagnosticsDirectory);
        }

        // Serialises sends on the browser's socket, which allows one send in flight.
        using var socketWrite = new SemaphoreSlim(1, 1);

        // The print router sends through the browser's socket itself, under the same lock both pumps use.
        var router = printBinding is null
            ? null
            : new SessionPrintRouter(
                printBinding.Agent,
                printBinding.PrintersByDevice,
                (payload, token) => SendToBrowserAsync(socket, socketWrite, payload, token),
                printJobs,
                connectionId,
                logger);

        // Both pumps start at once; neither is awaited until the first of them ends.
        var fromEngine = PumpFromEngineAsync(socket, engine, connectionId, stopEngine, engineWrite, archive, socketWrite, router);
        var fromClient = PumpFromClientAsync(socket, engine, connectionId, stopEngine, engineWrite);

        var finished = await Task.WhenAny(fromEngine, fromClient).ConfigureAwait(false);

        // A cancelled caller always wins over whatever the finished pump reported, so the close
        // status then comes from statusWhenCancelled.
        var outcome = cancellationToken.IsCancellationRequested ? RelayOutcome.Cancelled : await finished.ConfigureAwait(false);

        // The engine pump is stopped and drained before the close is sent, so no frame of it can
        // collide with the close on the socket.
        await stopEngine.CancelAsync().ConfigureAwait(false);
        await Quiet(fromEngine).ConfigureAwait(false);
        // The close is sent while the browser pump is still receiving, because that pump ends only
        // when the browser answers it.
        await CloseAsync(socket, StatusOf(outcome, statusWhenCancelled), connectionId).ConfigureAwait(false);

        // The browser's pump ends once it sees the close; it gets a bounded time for that before the socket is aborted.
        await Task.WhenAny(fromClient, Task.Delay(CloseHandshakeTimeout, CancellationToken.None)).ConfigureAwait(false);
        if (!fromClient.IsCompleted)
        {
            logger.LogInformation("Session {ConnectionId}: the browser did not answer the close handshake. Aborting the socket.", connectionId);
            socket.Abort();
        }

        await Quiet(fromClient).ConfigureAwait(false);
        return outcome;
    }

    /// <summary>
    /// Only EngineMalformed and an unknown outcome differ from what their names suggest: the former
    /// always maps to <see cref="GuacamoleStatus.ServerError"/>, the latter to success.
    /// </summary>
    private static int StatusOf(RelayOutcome outcome, int statusWhenCancelled) => outcome switch
    {
        RelayOutcome.EngineClosed => GuacamoleStatus.Success,
        RelayOutcome.Cancelled => statusWhenCancelled,
        RelayOutcome.ClientMisbehaved => GuacamoleStatus.ClientBadRequest,
        RelayOutcome.EngineMalformed => GuacamoleStatus.ServerError,
        _ => GuacamoleStatus.Success,
    };

    /// <summary>
    /// Closes the browser's socket with a close status the browser's tunnel understands.
    /// </summary>
    internal async Task CloseAsync(WebSocket socket, int guacamoleStatus, string connectionId)
    {
        // A browser's close is answered too, or its close handshake never completes.
        if (socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived))
        {
            return;
        }

        // The Guacamole status travels as the close reason text, and the WebSocket close code only
        // tells the browser's tunnel its broad category.
        var disposition = guacamoleStatus switch
        {
            GuacamoleStatus.ClientBadRequest or
            GuacamoleStatus.ClientUnauthorized or
            GuacamoleStatus.ClientForbidden => WebSocketCloseStatus.PolicyViolation,

            GuacamoleStatus.Success or
            GuacamoleStatus.SessionClosed => WebSocketCloseStatus.NormalClosure,

            _ => WebSocketCloseStatus.InternalServerError,
        };

        // Each failure here is logged and swallowed; the relay has already ended, so a failed
        // close must not make RelayAsync throw.
        try
        {
            using var timeout = new CancellationTokenSource(CloseHandshakeTimeout);
            await socket.CloseAsync(disposition, guacamoleStatus.ToString(System.Globalization.CultureInfo.InvariantCulture), timeout.Token)
                .ConfigureAwait(false);
        }
        catch (WebSocketException exception)
        {
            logger.LogInformation(
                "Session {ConnectionId}: could not close cleanly ({Reason}).",
                connectionId,
                exception.WebSocketErrorCode);
        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("Session {ConnectionId}: closing timed out.", connectionId);
        }
        catch (InvalidOperationException exception)
        {
            // Another send still pending.
            logger.LogWarning(exception, "Session {ConnectionId}: closing collided with a send in flight.", connectionId);
        }
    }

    /// <returns>The outcome that chooses the close status the browser receives.</returns>
    private async Task<RelayOutcome> PumpFromEngineAsync(
        WebSocket socket,
        Stream engine,
        string connectionId,
        CancellationTokenSource stopEngine,
        SemaphoreSlim engineWrite,
        PrintJobArchive? archive,
        SemaphoreSlim socketWrite,
        SessionPrintRouter? router)
    {
        // An instruction longer than this buffer can never be relayed; it ends the relay as
        // malformed once the buffer fills without a boundary.
        var buffer = new byte[16 * 1024];

        // How many bytes the buffer holds; only whole instructions reach the browser.
        var pending = 0;

        try
        {
            while (!stopEngine.IsCancellationRequested)
            {
                // Reads append after the bytes held back from the previous round, which hold the
                // start of an unfinished instruction.
                var read = await engine.ReadAsync(buffer.AsMemory(pending), stopEngine.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    logger.LogInformation("Session {ConnectionId}: the engine closed the stream.", connectionId);
                    return RelayOutcome.EngineClosed;
                }

                pending += read;

                // Only the prefix that ends on an instruction boundary is sent; for example with
                // 100 bytes read and the last instruction ending at 90, 90 are sent and 10 are
                // kept.
                var sendable = InstructionBoundary.SafeLength(buffer.AsSpan(0, pending));
                if (sendable == 0)
                {
                    // A full buffer with no boundary cannot grow further, so waiting for more
                    // bytes would never end.
                    if (pending == buffer.Length)
                    {
                        logger.LogError("Session {ConnectionId}: the engine sent {Pending} bytes without terminating an instruction.", connectionId, pending);
                        return RelayOutcome.EngineMalformed;
                    }

                    continue;
                }

                // Withheld instructions are cut out of what reaches the browser without disturbing the bytes around them.
                var instructions = InstructionBoundary.StreamInstructions(buffer.AsSpan(0, sendable));
                // Stays null when nothing is withheld, which lets the common case send the chunk
                // as one frame.
                List<(int Start, int Length)>? withheld = null;

                if (router is not null)
                {
                    foreach (var instruction in instructions)
                    {
                        if (router.Withhold(instruction, buffer.AsSpan(0, sendable)))
                        {
                            (withheld ??= []).Add((instruction.InstructionStart, instruction.ByteLength));
                        }
                    }
                }

                // The browser gets the chunk before any ack or dispatch below, so the order
                // instructions reach the browser matches the engine's order.
                await SendFrameAsync(socket, socketWrite, buffer, sendable, withheld).ConfigureAwait(false);

                foreach (var instruction in instructions)
                {
                    LogEngineStreamInstruction(connectionId, instruction);

                    if (archive is not null)
                    {
                        switch (instruction.Opcode)
                        {
                            // Opened only for a PDF document.
                            case "file" when instruction.MediaType == "application/pdf":
                                archive.Open(instruction.StreamIndex, name: null);
                                break;

                            case "blob" when instruction.PayloadLength > 0:
                                archive.Append(
                                    instruction.StreamIndex,
                                    buffer.AsSpan(instruction.PayloadStart, instruction.PayloadLength));
                                break;

                            case "end":
                                archive.Close(instruction.StreamIndex);
                                break;
                        }
                    }

                    // A routed print stream's blobs are acknowledged here.
                    if (instruction.Opcode == "blob"
                        && router?.IsRouting(instruction.StreamIndex) == true)
                    {
                        // The engine waits for an ack before sending the next blob; a stream
                        // withheld from the browser would stall without this one.
                        await WriteToEngineAsync(engine, Encoding.UTF8.GetBytes(new GuacamoleInstruction("ack", [instruction.StreamIndex, "OK", "0"]).Encode()), engineWrite, stopEngine.Token).ConfigureAwait(false);
                    }

                    // A PDF stream is acknowledged here before its first blob.
                    if (instruction.Opcode == "file"
                        && instruction.MediaType == "application/pdf")
                    {
                        // Sent whether or not a router or archive exists, so every PDF stream gets
                        // an ack from the relay itself.
                        var ready = Encoding.UTF8.GetBytes(new GuacamoleInstruction("ack", [instruction.StreamIndex, "OK", "0"]).Encode());
                        await WriteToEngineAsync(engine, ready, engineWrite, stopEngine.Token).ConfigureAwait(false);
                        logger.LogInformation(
                            "Session {ConnectionId}: the relay acknowledged PDF print stream {StreamIndex} before its first blob.",
                            connectionId,
                            instruction.StreamIndex);
                    }
                }

                if (router is not null)
                {
                    // Runs after the chunk's instructions are processed, so a stream ended in this
                    // chunk can be handed to the agent now.
                    await router.DispatchAsync(stopEngine.Token).ConfigureAwait(false);
                }

                var remaining = pending - sendable;
                if (remaining > 0)
                {
                    // The unfinished instruction moves to the start of the buffer; for example 10
                    // bytes left at 90 move to 0, and the next read starts at 10.
                    buffer.AsSpan(sendable, remaining).CopyTo(buffer);
                }

                pending = remaining;
            }

            return RelayOutcome.EngineClosed;
        }
        catch (OperationCanceledException)
        {
            // Cancellation here comes from stopEngine, which RelayAsync triggers once the other
            // pump has ended, so it is not a fault of the engine.
            return RelayOutcome.EngineClosed;
        }
        catch (WebSocketException exception)
        {
            logger.LogInformation("Session {ConnectionId}: the browser connection ended ({Reason}).", connectionId, exception.WebSocketErrorCode);
            return RelayOutcome.EngineClosed;
        }
        catch (IOException)
        {
            logger.LogInformation("Session {ConnectionId}: the engine channel ended.", connectionId);
            return RelayOutcome.EngineClosed;
        }
    }

    private static async Task SendFrameAsync(WebSocket socket, SemaphoreSlim socketWrite, byte[] buffer, int sendable, List<(int Start, int Length)>? withheld)
    {
        // Not cancellable: a frame half-sent would leave the browser in the middle of an
        // instruction.
        await socketWrite.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (withheld is null)
            {
                await socket.SendAsync(buffer.AsMemory(0, sendable), WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None).ConfigureAwait(false);
                return;
            }

            // Withheld ranges are expected in ascending order without overlap, as the pump adds
            // them in stream order; each gap between them is its own frame.
            var from = 0;
            foreach (var (start, length) in withheld)
            {
                if (start > from)
                {
                    await socket.SendAsync(buffer.AsMemory(from, start - from), WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None).ConfigureAwait(false);
                }

                from = start + length;
            }

            if (from < sendable)
            {
                await socket.SendAsync(buffer.AsMemory(from, sendable - from), WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None).ConfigureAwait(false);
            }
        }
        finally
        {
            socketWrite.Release();
        }
    }

    /// <summary>The one way a print router writes to the browser — the same lock the engine's path uses.</summary>
    private static async Task SendToBrowserAsync(WebSocket socket, SemaphoreSlim socketWrite, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        await socketWrite.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked under the lock so the router learns of a closed browser through an exception
            // instead of a send that fails mid-flight.
            if (socket.State != WebSocketState.Open)
            {
                throw new InvalidOperationException("The browser connection of this session is no longer open.");
            }

            await socket.SendAsync(payload, WebSocketMessageType.Text, endOfMessage: true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            socketWrite.Release();
        }
    }

    private async Task<RelayOutcome> PumpFromClientAsync(WebSocket socket, Stream engine, string connectionId, CancellationTokenSource stopEngine, SemaphoreSlim engineWrite)
    {
        var buffer = new byte[16 * 1024];

        try
        {
            while (socket.State == WebSocketState.Open)
            {
                // Not cancellable: this pump ends only on the browser's close, a socket error, or
                // RelayAsync aborting the socket.
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    logger.LogInformation("Session {ConnectionId}: the browser closed the tunnel.", connectionId);
                    return RelayOutcome.BrowserClosed;
                }

                if (result.Count == 0)
                {
                    continue;
                }

                var message = buffer.AsMemory(0, result.Count);

                var first = InstructionBoundary.FirstOpcode(message.Span);
                // Null means no opcode could be read and the message is still relayed; only an
                // empty opcode is dropped.
                if (first?.Length == 0)
                {
                    // Empty instructions are keep-alive noise; relaying them would cost an engine round-trip for nothing.
                    continue;
                }

                // Only the first instruction of a message is checked against the handshake set.
                if (first is not null && HandshakeOnly.Contains(first))
                {
                    logger.LogWarning("Session {ConnectionId}: the browser sent the handshake-only instruction \"{Opcode}\". Closing the tunnel.", connectionId, first);
                    return RelayOutcome.ClientMisbehaved;
                }

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    foreach (var forwarded in InstructionBoundary.StreamInstructions(message.Span))
                    {
                        logger.LogDebug(
                            "Session {ConnectionId}: browser -> engine \"{Opcode}\" on stream {StreamIndex} ({Bytes} bytes).",
                            connectionId,
                            forwarded.Opcode,
                            forwarded.StreamIndex,
                            forwarded.ByteLength);
                    }
                }

                // Messages go to the engine as received, not split on instruction boundaries.
                await WriteToEngineAsync(engine, message, engineWrite, stopEngine.Token).ConfigureAwait(false);
            }

            return RelayOutcome.BrowserClosed;
        }
        catch (OperationCanceledException)
        {
            return RelayOutcome.BrowserClosed;
        }
        catch (WebSocketException exception)
        {
            logger.LogInformation("Session {ConnectionId}: the browser connection ended ({Reason}).", connectionId, exception.WebSocketErrorCode);
            return RelayOutcome.BrowserClosed;
        }
        catch (IOException)
        {
            logger.LogInformation("Session {ConnectionId}: the engine channel ended.", connectionId);
            return RelayOutcome.BrowserClosed;
        }
    }

    /// <summary>
    /// Logs an instruction the engine has just handed over.
    /// </summary>
    private void LogEngineStreamInstruction(string connectionId, GuacamoleStreamInstruction instruction)
    {
        if (instruction.Opcode == "file")
        {
            // Always logged: an opened file stream is how a document handed over begins.
            logger.LogInformation(
                "Session {ConnectionId}: engine -> browser \"file\" opened stream {StreamIndex} as {MediaType} ({Bytes} bytes).",
                connectionId,
                instruction.StreamIndex,
                instruction.MediaType,
                instruction.ByteLength);

            return;
        }

        if (instruction.Opcode == "end")
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug(
                    "Session {ConnectionId}: engine -> browser \"end\" closed stream {StreamIndex} ({Bytes} bytes).",
                    connectionId,
                    instruction.StreamIndex,
                    instruction.ByteLength);
            }

            return;
        }

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug(
                "Session {ConnectionId}: engine -> browser \"{Opcode}\" on stream {StreamIndex} ({Bytes} bytes).",
                connectionId,
                instruction.Opcode,
                instruction.StreamIndex,
                instruction.ByteLength);
        }
    }

    private static async Task WriteToEngineAsync(Stream engine, ReadOnlyMemory<byte> message, SemaphoreSlim engineWrite, CancellationToken cancellationToken)
    {
        // Waits under stopEngine's token, so a pump blocked on the lock stops once the relay is
        // ending.
        await engineWrite.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await engine.WriteAsync(message, cancellationToken).ConfigureAwait(false);
            await engine.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            engineWrite.Release();
        }
    }

    private static async Task Quiet(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Either pump may have died of the cancellation that ended the other one.
        }
    }
}
