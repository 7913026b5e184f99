using System.IO.Pipes;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using BelteRia.Contracts.Admin;
using BelteRia.Windows.Security;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace BelteRia.Service.Admin;

/// <summary>
/// Accepts connections on the administrative named pipe. Every request is
/// handled under the service's own identity.
///
/// Concurrency is bounded. Each accepted connection occupies limited kernel
/// resources while it is being served. The bound prevents a flood of
/// connections from exhausting those resources, at the cost of making further
/// connections wait — which is the correct choice for a channel no ordinary
/// operation uses. An operator kept waiting by the console is a small
/// problem; an unresponsive service affects everyone.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AdminPipeServer : BackgroundService
{
    /// <summary>
    /// Comfortably above the handful of operations a console generates, and
    /// far below anything that could strain the host.
    /// </summary>
    private const int MaxConcurrentConnections = 4;

    private readonly AdminRequestHandler handler;
    private readonly ILogger<AdminPipeServer> logger;
    private readonly string pipeName;

    private readonly SemaphoreSlim slots = new SemaphoreSlim(MaxConcurrentConnections);

    /// <param name="pipeName">
    /// Defaults to the administrative channel's well-known pipe name.
    /// </param>
    public AdminPipeServer(AdminRequestHandler handler, ILogger<AdminPipeServer> logger, string? pipeName = null)
    {
        this.handler = handler;
        this.logger = logger;
        // The service and the console must agree on this name.
        this.pipeName = pipeName ?? AdminChannel.PipeName;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        SecurityIdentifier group;
        try
        {
            group = LocalGroups.Ensure(
                AdminChannel.AdminGroupName,
                AdminChannel.AdminGroupDescription);

            this.logger.LogInformation(
                "Administrative group \"{Group}\" resolved to {Sid}.",
                AdminChannel.AdminGroupName,
                group.Value);

            // Runs before the membership is listed, so the log below includes a newly added domain
            // administrators entry.
            this.EnrollDomainAdministrators();

            var members = LocalGroups.Members(AdminChannel.AdminGroupName);
            
            this.logger.LogInformation(
                "Administrative group \"{Group}\" has {Count} direct member(s): {Members}.",
                AdminChannel.AdminGroupName,
                members.Count,
                string.Join(", ", members.Select(sid => sid.Value)));
        }
        catch (Exception ex)
        {
            // Without the group the channel cannot be secured, so it is not
            // opened. Say that plainly and carry on — refusing to start the
            // whole service would be a worse outcome for no gain.
            this.logger.LogError(ex,
                "Could not provision the administrative group \"{Group}\". The management console will not be able to connect.",
                AdminChannel.AdminGroupName);

            // Ends only the listener. The host and other services keep running.
            return;
        }

        this.logger.LogInformation(
            "Administrative channel listening on pipe \"{Pipe}\".", this.pipeName);

        while (stoppingToken.IsCancellationRequested is false)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // A slot is taken before the instance is created, so a fifth connection waits here
                // rather than failing to create a fifth instance.
                await this.slots.WaitAsync(stoppingToken).ConfigureAwait(false);

                // The instance limit equals MaxConcurrentConnections, so the pipe name cannot hold
                // more server instances than that. The two zeros leave the buffer sizes to the
                // system. Each pass creates a fresh instance, secured for the group resolved
                // above.
                pipe = NamedPipeServerStreamAcl.Create(
                    this.pipeName,
                    PipeDirection.InOut,
                    MaxConcurrentConnections,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.WriteThrough,
                    0,
                    0,
                    AdminPipeSecurity.Create(group),
                    HandleInheritability.None);

                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // The instance was never handed to ServeAsync, so it is disposed here.
                pipe?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                pipe?.Dispose();
                this.slots.Release();
                this.logger.LogError(ex, "Failed to accept an administrative connection.");

                // A transient failure to create the pipe must not turn into a
                // tight loop that spins the processor.
                try
                {
                    // Caps retries at about one per second while the failure persists. Shutdown
                    // still interrupts the wait at once.
                    await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                continue;
            }

            // At most MaxConcurrentConnections are served at once; serving
            // runs in the background so the next connection can be accepted.
            // Not awaited, so the loop can return to accepting. ServeAsync catches every exception
            // and releases its slot in finally, so a discarded task loses nothing.
            _ = this.ServeAsync(pipe, stoppingToken);
        }
    }

    private void EnrollDomainAdministrators()
    {
        try
        {
            var sid = DomainMembership.DomainAdministrators();
            if (sid is null)
            {
                // Null means there are no domain administrators to add. The group keeps whatever
                // members it already has.
                return;
            }

            // Logged only when AddMember reports true. A service start that finds the member
            // already present stays quiet.
            if (LocalGroups.AddMember(AdminChannel.AdminGroupName, sid))
            {
                this.logger.LogInformation(
                    "Domain administrators ({Sid}) were added to the administrative group \"{Group}\". " +
                    "They may administer the product from the next logon on.",
                    sid.Value,
                    AdminChannel.AdminGroupName);
            }
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex,
                "Could not make the domain administrators members of \"{Group}\". " +
                "Administration stays available to whoever is already in the group.",
                AdminChannel.AdminGroupName);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        try
        {
            AdminRequest? request = await AdminMessageChannel.ReadAsync<AdminRequest>(pipe, stoppingToken)
                .ConfigureAwait(false);

            // A null request means nothing usable arrived. The connection is closed without a
            // reply.
            if (request is null)
            {
                return;
            }

            // The caller is resolved from the pipe only after the first message has been read.
            var caller = AdminCaller.Of(pipe);

            AdminResponse response = await ServeAsTheServiceAsync(() =>
                this.handler.HandleAsync(request, caller, stoppingToken)).ConfigureAwait(false);

            await AdminMessageChannel.WriteAsync(pipe, response, stoppingToken).ConfigureAwait(false);
        }
        catch (AdminChannelException ex)
        {
            this.logger.LogWarning(ex, "Malformed administrative request discarded.");
            // Replies with the exception's message so the console can show why its request was
            // rejected.
            await TryReportAsync(pipe, "malformed-request", ex.Message, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Unhandled failure serving an administrative request.");
            await TryReportAsync(pipe, "internal-error", "The service failed to handle the request.", stoppingToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Disconnect throws on a pipe that is not connected, so it is only called while the
            // client is still attached.
            if (pipe.IsConnected)
            {
                try
                {
                    pipe.Disconnect();
                }
                catch (IOException)
                {
                    // Disconnecting a faulted connection is best-effort.
                }
            }

            await pipe.DisposeAsync().ConfigureAwait(false);
            // Released exactly once for each WaitAsync in the accept loop, and only after the pipe
            // is disposed. The slot therefore also covers the pipe instance.
            this.slots.Release();
        }
    }

    /// <summary>
    /// Runs the request under the service's own identity, so that whether the
    /// management console can be served does not depend on the identity of
    /// the thread that accepted the connection.
    /// </summary>
    private static Task<AdminResponse> ServeAsTheServiceAsync(Func<Task<AdminResponse>> serve)
    {
        if (OperatingSystem.IsWindows() is false)
        {
            // Off Windows there is no token to drop, and the call runs as is.
            return serve();
        }

        // An invalid handle means no impersonation: this is the service's own
        // token.
        return WindowsIdentity.RunImpersonatedAsync(SafeAccessTokenHandle.InvalidHandle, serve);
    }

    private static async Task TryReportAsync(
        Stream pipe,
        string code,
        string message,
        CancellationToken cancellationToken)
    {
        try
        {
            await AdminMessageChannel.WriteAsync<AdminResponse>(pipe, new AdminErrorResponse
            {
                Code = code,
                Message = message
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // The client has already gone away; there is nothing left to report.
        }
        catch (ObjectDisposedException)
        {
        }
        catch (OperationCanceledException)
        {
        }
    }

    public override void Dispose()
    {
        // Any ServeAsync still running after this would release a disposed semaphore.
        this.slots.Dispose();
        base.Dispose();
    }
}
