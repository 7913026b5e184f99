/*
 * Checks start-up of the engine supervisor and settings validation: the service in the test server
 * reaches a healthy engine, the built executable exits on a bad setting, a restarted engine keeps
 * the host it started with, engine log lines map to log levels, and a failed setting is named in
 * the error. The supervisor tests build GuacdSupervisor by hand with OptionsMonitorStub, whose
 * CurrentValue can be swapped while the supervisor runs. ProvokedHandshakeFailures links the
 * supervisor to expected handshake failures: after Expect, a handshake failure line from the
 * engine is logged at Debug instead of Error.
 */
using System.Diagnostics;
using BelteRia.Service.Configuration;
using BelteRia.Service.Engine;
using BelteRia.Guacamole;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace BelteRia.Tests.Service;

/// <summary>
/// Sharing the "service" collection with SessionJobTests keeps xUnit from running these tests in
/// parallel with it.
/// </summary>
[Collection("service")]
public sealed class StartTests
{
    [Fact]
    public async Task The_service_starts_the_engine_and_finds_it_healthy()
    {
        using var factory = new ServiceFactory();
        // Reading Server starts the host, which starts the engine supervisor and the health
        // monitor.
        _ = factory.Server;
        var monitor = factory.Services.GetRequiredService<GuacdMonitor>();

        await ServiceFactory.Eventually(() => monitor.Current?.IsHealthy == true);
        // The health probe's own connection makes the engine log a handshake failure, which the
        // service reports as provoked by its probe.
        await ServiceFactory.Eventually(() => factory.Logs.Lines.Any(l => l.Message.Contains("provoked by our own health probe")));

        var engine = factory.Logs.Lines.Where(l => l.Category == typeof(GuacdSupervisor).FullName).ToList();
        Assert.Contains(engine, l => l.Level == LogLevel.Information && l.Message.Contains("INFO:\tListening on host"));
        // That provoked failure must not surface at Error level.
        Assert.DoesNotContain(engine, l => l.Level == LogLevel.Error);
    }

    [Fact]
    public async Task A_setting_that_fails_validation_stops_the_start_naming_it()
    {
        // The built service as the README starts it, on Kestrel, not on the test server.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "BelteRia.Service"))
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // "loud" is not an accepted engine log level, so options validation fails at start.
        start.ArgumentList.Add("--BelteRia:Guacd:EngineLogLevel=loud");
        using var service = Process.Start(start)!;
        // Both pipes are drained before waiting, so a full output buffer cannot stall the process.
        var output = service.StandardOutput.ReadToEndAsync();
        var errors = service.StandardError.ReadToEndAsync();

        await service.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);

        Assert.Equal(1, service.ExitCode);
        // The critical line goes to standard output and names the setting by its section path.
        Assert.Matches(@"crit: .*\s+The settings in BelteRia are not valid: .*'Guacd\.EngineLogLevel'", await output);
        Assert.Equal(string.Empty, await errors);
    }

    [Fact]
    public async Task A_restarted_engine_stays_on_the_host_that_passed_the_loopback_check()
    {
        var folder = Directory.CreateTempSubdirectory("engine-").FullName;
        var engine = Path.Combine(folder, "engine");
        var hosts = Path.Combine(folder, "hosts");
        // An engine that notes the host it was bound to, then exits at once.
        File.WriteAllText(engine, "#!/bin/sh\necho \"$2\" >> hosts\n");
        File.SetUnixFileMode(engine, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Starts on a loopback host that passes the supervisor's check.
        var options = new OptionsMonitorStub { CurrentValue = Settings(engine, "127.0.0.1", folder) };
        var supervisor = new GuacdSupervisor(options, NullLogger<GuacdSupervisor>.Instance, TimeProvider.System, new ProvokedHandshakeFailures());

        await supervisor.StartAsync(CancellationToken.None);
        await ServiceFactory.Eventually(() => File.Exists(hosts));
        // A non-loopback host is swapped in while the engine is down and about to restart.
        options.CurrentValue = Settings(engine, "portal.example", folder);
        // Two lines mean the supervisor started the engine a second time after the first run
        // exited.
        await ServiceFactory.Eventually(() => File.ReadAllLines(hosts).Length == 2);
        await supervisor.StopAsync(CancellationToken.None);

        Assert.All(File.ReadAllLines(hosts), host => Assert.Equal("127.0.0.1", host));
        Directory.Delete(folder, recursive: true);
    }

    [Theory]
    [InlineData("guacd[7]: ERROR:\tUnable to bind", LogLevel.Error)]
    [InlineData("guacd[7]: WARNING:\tslow", LogLevel.Warning)]
    [InlineData("guacd[7]: INFO:\tListening", LogLevel.Information)]
    [InlineData("guacd[7]: DEBUG:\tdetail", LogLevel.Debug)]
    [InlineData("guacd[7]: error:\tlower case", LogLevel.Debug)]
    [InlineData("guacd[7]: ERROR:\tHandshake failed, \"connect\" instruction was not received.", LogLevel.Debug)]
    public void Engine_lines_are_logged_at_their_own_level(string line, LogLevel expected)
    {
        var logs = new LogCapture();
        var provoked = new ProvokedHandshakeFailures();
        // One handshake failure is announced as expected, which is why the last case logs at
        // Debug.
        provoked.Expect();
        var supervisor = new GuacdSupervisor(
            new OptionsMonitorStub(), new LoggerFactory([logs]).CreateLogger<GuacdSupervisor>(), TimeProvider.System, provoked);

        // Each engine line becomes one log entry, at the level read from its tag; the lower-case
        // "error:" is not read as Error and falls to Debug.
        supervisor.WriteEngineLine(line);

        Assert.Equal(expected, Assert.Single(logs.Lines).Level);
    }

    [Theory]
    [InlineData("BelteRia:Guacd:EngineLogLevel", "loud", "Guacd.EngineLogLevel")]
    [InlineData("BelteRia:Https:Address", "portal.example", "Https.Address")]
    [InlineData("BelteRia:Https:Port", "0", "Https.Port")]
    [InlineData("BelteRia:Cluster:Role", "AccessNode", "Cluster.Role")]
    public void A_setting_that_fails_validation_is_named(string key, string value, string named)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection([new(key, value)]).Build();
        var services = new ServiceCollection();
        // Binds the BelteRia section and validates by data annotations, as the service does.
        services.AddOptions<BelteRiaOptions>().Bind(configuration.GetSection(BelteRiaOptions.SectionName)).ValidateDataAnnotations();

        // Validation runs when Value is first read, so the exception comes from that read.
        var failure = Assert.Throws<OptionsValidationException>(
            () => services.BuildServiceProvider().GetRequiredService<IOptions<BelteRiaOptions>>().Value);

        Assert.Contains(named, failure.Message);
    }

    private static BelteRiaOptions Settings(string engine, string host, string folder) => new()
    {
        Guacd = new GuacdOptions { ExecutablePath = engine, Host = host },
        Data = new DataOptions { Directory = folder },
    };

    /// <summary>
    /// OnChange never calls back, so the supervisor sees a new value only when it reads
    /// CurrentValue again.
    /// </summary>
    private sealed class OptionsMonitorStub : IOptionsMonitor<BelteRiaOptions>
    {
        public BelteRiaOptions CurrentValue { get; set; } = new();

        public BelteRiaOptions Get(string? name) => CurrentValue;

        public IDisposable? OnChange(Action<BelteRiaOptions, string?> listener) => null;
    }
}
