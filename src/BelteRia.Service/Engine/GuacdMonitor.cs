using BelteRia.Guacamole;
using BelteRia.Service.Configuration;
using Microsoft.Extensions.Options;

namespace BelteRia.Service.Engine;

/// <summary>
/// Probes the engine every <see cref="GuacdOptions.HealthCheckIntervalSeconds"/> and keeps the last
/// reading, so that callers read a cached health instead of probing on the request path.
/// </summary>
public sealed class GuacdMonitor(
    IOptionsMonitor<BelteRiaOptions> options,
    GuacdHealthProbe probe,
    TimeProvider time,
    ILogger<GuacdMonitor> logger)
    : BackgroundService
{
    private volatile GuacdHealth? current;

    /// <summary>The last reading, or null before the first check has finished.</summary>
    public GuacdHealth? Current => current;

    /// <summary>The engine address the monitor checks, from the current settings.</summary>
    public GuacdEndpoint Endpoint => new()
    {
        Host = options.CurrentValue.Guacd.Host,
        Port = options.CurrentValue.Guacd.Port,
    };

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first check waits one interval, so that it does not race the supervisor's start of
        // the engine; until then callers probe live.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(options.CurrentValue.Guacd.HealthCheckIntervalSeconds), time);
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            var health = await probe.CheckAsync(Endpoint, "rdp", stoppingToken).ConfigureAwait(false);
            var previous = current;
            current = health;

            // A change of state is worth a line; a steady state is logged at Debug only.
            var level = health.IsHealthy ? LogLevel.Information : LogLevel.Warning;
            if (previous?.State == health.State)
            {
                level = LogLevel.Debug;
            }

            logger.Log(level, "Engine check at {Endpoint}: {State} in {Elapsed} ms. {Detail}",
                health.Endpoint, health.State, (int)health.Elapsed.TotalMilliseconds, health.Detail ?? string.Empty);
        }
    }
}
