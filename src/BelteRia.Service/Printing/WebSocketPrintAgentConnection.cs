using System.Buffers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using BelteRia.Printing.Protocol;

namespace BelteRia.Service.Printing;

/// <summary>
///     Owns one print agent's incoming web socket. Everything sent over it goes
///     through one semaphore, so only one sender writes to the socket at any
///     one time.
/// </summary>
public sealed class WebSocketPrintAgentConnection : IPrintAgentConnection
{
    private readonly WebSocket socket;
    private readonly ILogger logger;

    /// <summary>
    ///     The most bytes one incoming text control message may carry. A message
    ///     any larger is treated as a fault, and the connection is closed.
    /// </summary>
    private const int MaximumControlBytes = 1 << 20;
    private readonly SemaphoreSlim sending = new(1, 1);

    public WebSocketPrintAgentConnection(
        WebSocket socket, string agentId, string machineName, ILogger logger)
    {
        this.socket = socket;
        this.logger = logger;

        AgentId = agentId;
        MachineName = machineName;
    }

    public string AgentId { get; }

    public string MachineName { get; }

    public async Task SendAsync(
        GatewayMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Serialized before taking the semaphore, so other senders don't wait on the JSON work.
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            message, PrintAgentProtocol.Json);

        // Serializing happens before waiting, so the semaphore is held only for the socket write
        // itself.
        await this.sending.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await this.socket
                .SendAsync(
                    payload, WebSocketMessageType.Text, endOfMessage: true, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            this.sending.Release();
        }
    }

    public async Task SendJobAsync(
        GatewayMessage header, ReadOnlyMemory<byte> pdf, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(header);

        var payload = JsonSerializer.SerializeToUtf8Bytes(
            header, PrintAgentProtocol.Json);

        // One hold of the semaphore covers both sends, so no other message can land between a
        // job's header and its pdf bytes. The two arrive back to back.
        await this.sending.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await this.socket
                .SendAsync(
                    payload, WebSocketMessageType.Text, endOfMessage: true, cancellationToken)
                .ConfigureAwait(false);
            // The pdf goes out as its own binary message, right after the text header that
            // describes it.
            await this.socket
                .SendAsync(
                    pdf, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            this.sending.Release();
        }
    }

    public void Disconnect(string reason)
    {
        this.logger.LogInformation(
            "Closing the connection of print agent {AgentId}: {Reason}", AgentId, reason);

        // Abort drops the socket at once without a close handshake, so a misbehaving agent cannot
        // keep it open.
        this.socket.Abort();
    }

    /// <summary>
    ///     Reads one complete control message off the socket, whatever its size.
    ///     Reading a control message any larger than the receive buffer takes
    ///     more than one frame, so frames accumulate until one reports that it is
    ///     the last. A binary frame is logged and discarded: a job's pdf bytes
    ///     only ever go the other way, and there is nothing here for one.
    ///
    ///     <para>
    ///     Returns null when the connection is not going to deliver another
    ///     control message.
    ///     </para>
    /// </summary>
    public async Task<string?> ReceiveTextAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        // A fresh stream on every call, so nothing from an earlier message carries over.
        var accumulated = new MemoryStream();

        while (true)
        {
            WebSocketReceiveResult received;

            try
            {
                received = await this.socket
                    .ReceiveAsync(buffer, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
                this.logger.LogDebug(
                    ex, "The connection of print agent {AgentId} ended.", AgentId);
                return null;
            }

            // The agent's close is answered with our own close so the handshake completes. It is
            // answered even if that reply fails, and no further message follows.
            if (received.MessageType == WebSocketMessageType.Close)
            {
                try
                {
                    await this.socket
                        .CloseOutputAsync(
                            WebSocketCloseStatus.NormalClosure, statusDescription: null, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
                {
                    this.logger.LogDebug(
                        ex,
                        "Print agent {AgentId} closed before the handshake could be completed.",
                        AgentId);
                }

                return null;
            }

            if (received.MessageType == WebSocketMessageType.Binary)
            {
                this.logger.LogWarning(
                    "Print agent {AgentId} sent a binary frame, which the protocol "
                    + "only carries from the gateway to the agent. Ignoring it.",
                    AgentId);

                if (received.EndOfMessage)
                {
                    accumulated.SetLength(0);
                }

                continue;
            }

            // Checked before writing, so the buffered text never passes 1,048,576 bytes (1 << 20).
            // With an 8192-byte buffer that is at most 128 full reads per message.
            if (accumulated.Length + received.Count > MaximumControlBytes)
            {
                this.logger.LogWarning(
                    "Print agent {AgentId} sent a control message larger than {Limit} bytes. Closing.",
                    AgentId, MaximumControlBytes);

                Disconnect("Control message too large.");
                return null;
            }

            accumulated.Write(buffer, 0, received.Count);

            if (received.EndOfMessage)
            {
                break;
            }
        }

        // GetBuffer avoids a copy. The length bounds the read because the underlying array can be
        // longer than what was written.
        return Encoding.UTF8.GetString(accumulated.GetBuffer(), 0, (int)accumulated.Length);
    }
}
