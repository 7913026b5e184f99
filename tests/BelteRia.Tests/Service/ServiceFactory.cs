using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BelteRia.Tests.Service;

/// <summary>
/// The service as Program composes it, on a temporary data folder, a free engine port and the
/// guacd stand-in; off Windows that joins the stand-ins of stubs/WindowsHost.
/// </summary>
public sealed class ServiceFactory : WebApplicationFactory<Program>
{
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("belteria-test-").FullName;

    public int EnginePort { get; } = FreePort();

    public LogCapture Logs { get; } = new();

    /// <summary>Extra settings, under their full keys, for one test's host.</summary>
    public Dictionary<string, string?> Settings { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        var settings = new Dictionary<string, string?>
        {
            ["BelteRia:Data:Directory"] = DataDirectory,
            ["BelteRia:Guacd:Port"] = EnginePort.ToString(),
            ["BelteRia:Guacd:ExecutablePath"] = Path.Combine(AppContext.BaseDirectory, "guacd"),
            ["BelteRia:Guacd:HealthCheckIntervalSeconds"] = "5",
        };
        foreach (var (key, value) in Settings)
        {
            settings[key] = value;
        }

        builder.ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(settings));
        builder.ConfigureLogging(logging => logging.AddProvider(Logs).AddFilter<LogCapture>(null, LogLevel.Debug));
    }

    /// <summary>Waits until <paramref name="condition"/> holds, for at most 30 seconds.</summary>
    public static async Task Eventually(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 100)
        {
            Assert.True(waited < 30_000, "The condition did not come true within 30 seconds.");
            await Task.Delay(100);
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try
        {
            Directory.Delete(DataDirectory, recursive: true);
        }
        catch (IOException)
        {
            // A file still held by a process that is ending; the folder is temporary.
        }
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
