using System.Net.Sockets;

namespace BelteRia.Guacamole;

/// <summary>
/// A guacd connection past its handshake: the id guacd gave it in <c>ready</c> and the stream
/// the relay carries. Disposing it closes the connection, which ends the remote session's
/// engine side.
/// </summary>
public sealed class GuacdSession : IAsyncDisposable
{
    private readonly TcpClient client;

    internal GuacdSession(TcpClient client, string connectionId)
    {
        this.client = client;
        ConnectionId = connectionId;
        Stream = client.GetStream();
    }

    /// <summary>The connection id guacd announced in <c>ready</c>, e.g. <c>$</c> and a UUID.</summary>
    public string ConnectionId { get; }

    /// <summary>The engine side of the relay, positioned right after <c>ready</c>.</summary>
    public Stream Stream { get; }

    public async ValueTask DisposeAsync()
    {
        await Stream.DisposeAsync().ConfigureAwait(false);
        client.Dispose();
    }
}
