// Stands in for AdminPipeServer, whose pipe is secured by a Windows group and an ACL: serves the
// same AdminRequestHandler on a plain named pipe (a Unix socket) that only the service's own user
// can open, so that user is always the caller.
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BelteRia.Contracts.Admin;
using BelteRia.Service.Admin;

namespace BelteRia.Stubs.WindowsHost;

[UnsupportedOSPlatform("windows")]
internal sealed class StandInAdminPipeServer(AdminRequestHandler handler, ILogger<StandInAdminPipeServer> logger)
    : BackgroundService
{
    /// <summary>
    /// The service's own user, as the kernel vouches for every client of the socket: a Unix user
    /// in the SID form Samba gives it (S-1-22-1-uid).
    /// </summary>
    private readonly AdminCaller caller = new() { Sid = $"S-1-22-1-{GetEffectiveUserId()}", DisplayName = Environment.UserName };

    /// <summary>Where .NET puts a named pipe's socket off Windows.</summary>
    private static string SocketPath => Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + AdminChannel.PipeName);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation(
            "Administrative channel listening on pipe \"{Pipe}\" ({Socket}), open to {User} only.",
            AdminChannel.PipeName, SocketPath, caller.DisplayName);

        try
        {
            // .NET closes the socket, resetting a client not yet accepted, when the last instance of
            // the name is disposed, as one that has just answered may be; this one stays to the end.
            await using var standing = NewInstance();
            while (!stoppingToken.IsCancellationRequested)
            {
                // CurrentUserOnly refuses a client of another user; the file mode keeps others
                // from reaching the socket at all.
                var pipe = NewInstance();
                File.SetUnixFileMode(SocketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                try
                {
                    await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                    _ = ServeAsync(pipe, stoppingToken);
                }
                catch (UnauthorizedAccessException ex)
                {
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    logger.LogWarning(ex, "Refused an administrative connection from another user.");
                }
                catch
                {
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutting down.
        }
        catch (Exception ex)
        {
            // Ends only the listener; the host and the portal keep running.
            logger.LogError(ex, "The administrative channel stopped. The management console will not be able to connect.");
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        await using (pipe)
        {
            try
            {
                var request = await AdminMessageChannel.ReadAsync<AdminRequest>(pipe, stoppingToken).ConfigureAwait(false);
                if (request is not null)
                {
                    var response = await handler.HandleAsync(request, caller, stoppingToken).ConfigureAwait(false);
                    await AdminMessageChannel.WriteAsync(pipe, response, stoppingToken).ConfigureAwait(false);
                }
            }
            catch (AdminChannelException ex)
            {
                logger.LogWarning(ex, "Malformed administrative request discarded.");
                await ReportAsync(pipe, "malformed-request", ex.Message, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutting down.
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unhandled failure serving an administrative request.");
                await ReportAsync(pipe, "internal-error", "The service failed to handle the request.", stoppingToken).ConfigureAwait(false);
            }
        }
    }

    private static async Task ReportAsync(Stream pipe, string code, string message, CancellationToken cancellationToken)
    {
        try
        {
            await AdminMessageChannel.WriteAsync<AdminResponse>(pipe, new AdminErrorResponse { Code = code, Message = message }, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // The client has already gone away.
        }
    }

    private static NamedPipeServerStream NewInstance() => new(
        AdminChannel.PipeName,
        PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint GetEffectiveUserId();
}
