using System.IO;
using System.IO.Pipes;

namespace BelteRia.Contracts.Admin;

/// <summary>
/// The console's end of the admin channel: one request and its response per pipe connection.
/// </summary>
/// <param name="serverName">The machine the service runs on; <c>.</c> for this one.</param>
/// <param name="pipeName">The pipe name; null for <see cref="AdminChannel.PipeName"/>.</param>
public sealed class AdminChannelClient(string serverName, string? pipeName)
{
    private static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Sends <paramref name="request"/> and waits for the service's answer.</summary>
    /// <param name="connectTimeout">How long to wait for the service to accept; five seconds when null.</param>
    /// <exception cref="TimeoutException">No service answered the pipe in time.</exception>
    /// <exception cref="UnauthorizedAccessException">The pipe refused this account.</exception>
    /// <exception cref="AdminChannelException">The reply was missing or unreadable.</exception>
    /// <exception cref="IOException">The pipe broke.</exception>
    public async Task<AdminResponse> SendAsync(
        AdminRequest request,
        TimeSpan? connectTimeout = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        await using var pipe = new NamedPipeClientStream(
            serverName,
            pipeName ?? AdminChannel.PipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        await pipe.ConnectAsync(connectTimeout ?? DefaultConnectTimeout, cancellationToken).ConfigureAwait(false);
        await AdminMessageChannel.WriteAsync(pipe, request, cancellationToken).ConfigureAwait(false);

        // The service closes without a reply only when it could not read the request at all.
        return await AdminMessageChannel.ReadAsync<AdminResponse>(pipe, cancellationToken).ConfigureAwait(false)
            ?? throw new AdminChannelException("The service closed the admin channel without answering.");
    }
}
