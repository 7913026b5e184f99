using BelteRia.Service.Printing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelteRia.Service.Cluster;

/// <summary>
/// On an access node: long-polls the control node for the agents' answers to this node's print
/// jobs and completes each in <see cref="PrintJobTracker"/>, which gives a job not printed to its browser.
/// </summary>
public sealed class ClusterPrintResultPoller(
    IControlNodeClient controlNode,
    PrintJobTracker tracker,
    TimeProvider time,
    ILogger<ClusterPrintResultPoller> logger) : BackgroundService
{
    /// <summary>How long to wait after a poll the control node did not answer.</summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var answer = await controlNode.TakePrintResultsAsync(stoppingToken).ConfigureAwait(false);
            if (answer is null)
            {
                // The client has logged why; polling again at once would only repeat it.
                await Task.Delay(RetryDelay, time, stoppingToken).ConfigureAwait(false);
                continue;
            }

            foreach (var result in answer.Results)
            {
                if (!await tracker.CompleteAsync(result.JobId, result.Printed, result.Reason, stoppingToken).ConfigureAwait(false))
                {
                    logger.LogDebug("The control node answered print job {JobId}, which this node no longer waits for.", result.JobId);
                }
            }
        }
    }
}
