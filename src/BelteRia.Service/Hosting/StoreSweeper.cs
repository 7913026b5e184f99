using BelteRia.Application.Security;
using BelteRia.Application.Sessions;
using BelteRia.Domain.Sessions;
using BelteRia.Service.Sessions;

namespace BelteRia.Service.Hosting;

/// <summary>
/// Clears what has expired from the in-memory stores once a minute: tickets, portal sessions,
/// pending enrolments and transfer tokens.
/// </summary>
public sealed class StoreSweeper(
    ISessionTicketStore tickets,
    PortalSessionStore portalSessions,
    PendingEnrolmentStore enrolments,
    SessionTransferTokenStore transferTokens,
    TimeProvider time,
    ILogger<StoreSweeper> logger)
    : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Passing the injected TimeProvider lets a fake clock drive ticks, so a test need not wait
        // a minute.
        using var timer = new PeriodicTimer(Interval, time);
        // Ticks that fall due while a sweep runs are coalesced into one. Cancelling stoppingToken
        // throws OperationCanceledException, which ends the loop.
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            // Each store is swept in turn. An exception from any Sweep is not caught, so it ends
            // the loop and the service.
            var swept = tickets.Sweep() + portalSessions.Sweep() + enrolments.Sweep() + transferTokens.Sweep();
            if (swept > 0)
            {
                logger.LogDebug("Swept {Count} expired tickets, portal sessions, enrolments and transfer tokens.", swept);
            }
        }
    }
}
