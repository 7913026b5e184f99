using System.Diagnostics;
using System.IO;
using System.Net;
using BelteRia.Service.Configuration;
using BelteRia.Windows.Security;
using Microsoft.Extensions.Options;

namespace BelteRia.Service.Engine;

/// <summary>
/// Owns the RDP engine process. Started with the service, stopped with it, restarted when it
/// dies. Its whole process tree, including the print helpers it forks, is held in a
/// kill-on-close job object. See <c>guacd/ISOLATION.md</c> for the threat model.
///
/// The engine is spawned directly by path, never through any command line or shell, so no
/// session input reaches a shell. It runs as this service's account, LocalSystem. It
/// authenticates nothing. It must therefore never be reachable except on the loopback, and this
/// class enforces that at the point it would otherwise start: a listener bound to a routable
/// address would expose it to every host that can reach this one.
/// </summary>
public sealed class GuacdSupervisor(
    IOptionsMonitor<BelteRiaOptions> options,
    ILogger<GuacdSupervisor> logger,
    TimeProvider time,
    BelteRia.Guacamole.ProvokedHandshakeFailures provoked)
    : BackgroundService
{
    /// <summary>The environment variable the forked <c>print_job</c> helper reads its timeout from.</summary>
    internal const string PrintJobTimeoutEnvironmentVariable = "BELTERIA_PRINT_JOB_TIMEOUT_SECONDS";

    /// <summary>
    /// Caps the doubling restart delay: 1, 2, 4, 8, 16, then 30 seconds for every later restart.
    /// </summary>
    private static readonly TimeSpan MaximumBackoff = TimeSpan.FromSeconds(30);
    /// <summary>
    /// An engine that ran at least this long before exiting is treated as stable, and the delay
    /// falls back to one second.
    /// </summary>
    private static readonly TimeSpan StableAfter = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The full path of the configured engine executable, resolved against the service's own
    /// directory, or null when none is configured.
    /// </summary>
    internal static string? ResolveExecutable(string? configured)
    {
        // An unset path means the engine is managed outside this service; null tells the caller
        // not to spawn anything.
        if (string.IsNullOrWhiteSpace(configured))
        {
            return null;
        }

        // A relative path resolves against the service's own directory, not the current directory,
        // which for a Windows service is not the install folder.
        return Path.GetFullPath(configured, AppContext.BaseDirectory);
    }

    /// <summary>Whether <paramref name="host"/> names the loopback.</summary>
    internal static bool IsLoopback(string host)
    {
        // Only the literal name localhost is accepted without parsing; any other host name is not
        // resolved and counts as not loopback.
        if (!IPAddress.TryParse(host, out var address))
        {
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase);
        }

        return IPAddress.IsLoopback(address);
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Settings are read once per run of this method; a change to the path or host takes effect
        // only when the service restarts.
        var config = options.CurrentValue.Guacd;
        var executable = ResolveExecutable(config.ExecutablePath);

        if (executable is null)
        {
            logger.LogInformation(
                "The RDP engine is externally managed: this service will only probe {Host}:{Port} and will not attempt to start it.",
                config.Host, config.Port);
            return;
        }

        if (!File.Exists(executable))
        {
            // A missing engine is not retried here: the condition is permanent and visible in the
            // log, and the entire remote-control path depends on it. The portal health endpoint
            // reports the failed health check, which is how an operator learns of it.
            logger.LogError(
                "The RDP engine executable is missing: {Executable}. No session can be opened until it is restored. " +
                "Reinstall BelteRia, or clear BelteRia:Guacd:ExecutablePath if the engine runs elsewhere.",
                executable);
            return;
        }

        // The engine is watched by the health probe and reported "healthy" once it answers. That
        // probe talks to the configured host and port, whether or not anything is listening there
        // — so binding the engine off the loopback would still work, and leave a rendering engine
        // and a channel to every session reachable from the network. Its protocol authenticates
        // nothing, so the service declines to start it there rather than supervise it.
        if (!IsLoopback(config.Host))
        {
            logger.LogError(
                "Refusing to start the RDP engine bound to {Host}: it would be reachable from the network, and " +
                "it authenticates nothing. Bind it to 127.0.0.1, or clear BelteRia:Guacd:ExecutablePath and reach the engine through a " +
                "private channel of its own.",
                config.Host);
            return;
        }

        // Created once, outside the loop, so every restarted engine joins the same kill-on-close
        // job, and disposing it at the end of this method ends any process left in it.
        using var job = new ProcessJob();
        var backoff = TimeSpan.FromSeconds(1);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Stamped before each start so the uptime covers only this run.
            var startedAt = time.GetTimestamp();
            var exitCode = await RunOnceAsync(executable, config.Host, job, stoppingToken).ConfigureAwait(false);

            // A shutdown that ended the engine is not a crash, so nothing is logged and no restart
            // happens.
            if (stoppingToken.IsCancellationRequested)
            {
                break;
            }

            var uptime = time.GetElapsedTime(startedAt);

            // An engine that stayed up is not in a crash loop; an immediate death is.
            if (uptime >= StableAfter)
            {
                // The reset happens before logging, so the message shows the delay that will
                // actually be used.
                backoff = TimeSpan.FromSeconds(1);
            }

            logger.LogError(
                "The RDP engine exited with code {ExitCode} after {UptimeSeconds} s. Restarting in {BackoffSeconds} s.",
                exitCode, (int)uptime.TotalSeconds, (int)backoff.TotalSeconds);

            try
            {
                await Task.Delay(backoff, time, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutdown during the wait stops the loop without another start.
                break;
            }

            // Doubled after the wait, so the first restart after a quick death waits one second
            // and the next waits two.
            backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaximumBackoff.Ticks));
        }
    }

    private async Task<int> RunOnceAsync(string executable, string host, ProcessJob job, CancellationToken stoppingToken)
    {
        // Read again on every start, so port, log level and timeout changes apply at the next
        // restart, unlike the executable path and the host, which passed the loopback check.
        var config = options.CurrentValue.Guacd;

        var start = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // ArgumentList escapes each element independently; there is no path from a session, a
        // header, or a request to anything that reaches this point.
        start.ArgumentList.Add("-b");
        // The host has already passed the loopback check in the calling method, so the engine
        // binds only there.
        start.ArgumentList.Add(host);
        start.ArgumentList.Add("-l");
        // Invariant culture keeps the port free of group separators whatever culture the service
        // runs under.
        start.ArgumentList.Add(config.Port.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // "-f" keeps the engine in the foreground, so this process sees it exit.
        start.ArgumentList.Add("-f");

        // The engine's own log level; its lines are redirected into this service's logger below.
        start.ArgumentList.Add("-L");
        // The value is limited to trace, debug, info, warning or error by the options validation.
        start.ArgumentList.Add(config.EngineLogLevel);

        // The environment is replaced for each start, so every restart gets the same isolated PATH
        // and home.
        ApplyIsolatedEnvironment(start, executable, options.CurrentValue.Data.Directory);
        ApplyPrintJobTimeout(start, config.PrintJobTimeoutSeconds);

        using var process = new Process { StartInfo = start };

        process.OutputDataReceived += (_, e) => WriteEngineLine(e.Data);
        process.ErrorDataReceived += (_, e) => WriteEngineLine(e.Data);

        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to start the RDP engine: {Executable}.", executable);
            // -1 marks a failed start; the caller still backs off and retries as if the engine had
            // died.
            return -1;
        }

        try
        {
            // Added after Start, so anything the engine forks before this call runs outside the
            // job.
            job.Add(process);
        }
        catch (Exception ex)
        {
            // Still running, but outside the job. Its children would not be cleaned up. Worth
            // seeing in the log.
            logger.LogWarning(ex,
                "The RDP engine is running but could not be placed in a job object. Its per-connection child processes may outlive this service.");
        }

        // Reading starts only after the handlers are attached and the process is running; output
        // before that is buffered by the pipe, not lost.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        logger.LogInformation("RDP engine started: pid {ProcessId}, listening on {Host}:{Port}.",
                              process.Id, host, config.Port);

        try
        {
            await process.WaitForExitAsync(stoppingToken).ConfigureAwait(false);
            return process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            // Cancellation means shutdown; the engine is killed here and 0 is returned, which the
            // caller ignores because the token is already set.
            Stop(process);
            return 0;
        }
    }

    /// <summary>
    /// Gives the engine a timeout for <c>print_job</c>, without which the forked helper that
    /// carries a print job never exits.
    /// </summary>
    /// <remarks>
    /// The helper otherwise waits on its pipe without a bound, so it never finishes the job or
    /// exits. With the timeout, a job that outruns it arrives truncated rather than never.
    /// </remarks>
    internal static void ApplyPrintJobTimeout(ProcessStartInfo start, int timeoutSeconds)
    {
        // The timeout value itself is not checked here; its range comes from the options
        // validation.
        ArgumentNullException.ThrowIfNull(start);

        start.Environment[PrintJobTimeoutEnvironmentVariable] =
            timeoutSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void Stop(Process process)
    {
        // Killing the engine's process tree ends every connection's helper processes with it.
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                // Waits up to five seconds so shutdown is not blocked by an engine that will not
                // die.
                process.WaitForExit(milliseconds: 5_000);
            }

            logger.LogInformation("RDP engine stopped.");
        }
        catch (Exception ex)
        {
            // This path also covers a process that had already exited between the check and the
            // kill.
            logger.LogWarning(ex,
                "Failed to stop the RDP engine cleanly. The job object will terminate it when this service exits.");
        }
    }

    /// <summary>
    /// Isolates the engine's environment. A LocalSystem service inherits a <c>PATH</c> that leads
    /// into whatever the host has installed. Here the engine sees only its own directory and the
    /// operating system directory.
    /// </summary>
    private void ApplyIsolatedEnvironment(ProcessStartInfo start, string executable, string dataDirectory)
    {
        var directory = Path.GetDirectoryName(executable)!;
        // Built from the Windows folder rather than read from the inherited environment, so PATH
        // holds only these two directories.
        var system = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "system32");

        start.Environment["PATH"] = string.Concat(directory, Path.PathSeparator, system);

        // Without this the engine exits code 1 before printing its port ("Fatal error
        // when initializing modules").
        var parent = Path.GetDirectoryName(directory);
        // An engine at a drive root has no parent directory, and the modules variable is then left
        // unset.
        if (parent is not null)
        {
            start.Environment["OPENSSL_MODULES"] = Path.Combine(parent, "usr", "lib", "ossl-modules");
        }

        // HOME is pinned rather than inherited, under the service's data directory, and made
        // absolute, since the engine runs in its own directory.
        var home = Path.GetFullPath(Path.Combine(dataDirectory, "engine-home"));

        try
        {
            Directory.CreateDirectory(home);

            // The engine is a Cygwin application, so its home is handed over in Cygwin form.
            var cygwin = ToCygwinPath(home);
            start.Environment["HOME"] = cygwin;
            // Set in the same try as the directory creation, so a failed create leaves both
            // variables unset rather than pointing at a missing folder.
            start.Environment["XDG_CONFIG_HOME"] = cygwin + "/.config";
        }
        catch (Exception ex)
        {
            // Contained: the engine still starts, and FreeRDP warns that initialization may
            // fail. Failing here would withdraw remote control over a diagnostics failure.
            logger.LogWarning(ex,
                "Could not create the engine home directory {EngineHome}. The engine will start and warn that FreeRDP initialization may fail.",
                home);
        }
    }

    /// <summary>
    /// Converts a Windows path to its Cygwin form, which is what the engine, a Cygwin
    /// application, expects as an environment value.
    /// </summary>
    /// <remarks>
    /// <c>C:\Windows\system32</c> becomes <c>/cygdrive/c/Windows/system32</c>.
    /// </remarks>
    internal static string ToCygwinPath(string windowsPath)
    {
        // An empty path has no Cygwin form, so it is rejected rather than turned into an empty
        // value.
        ArgumentException.ThrowIfNullOrWhiteSpace(windowsPath);

        var path = windowsPath.Replace('\\', '/');
        // Only a drive-letter path is rewritten; a UNC or relative path comes back with forward
        // slashes only.
        if (path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':')
        {
            var drive = char.ToLowerInvariant(path[0]);
            var rest = path[2..].TrimStart('/');
            // A bare drive such as C: or C:\ becomes /cygdrive/c, without a trailing slash.
            return rest.Length == 0 ? $"/cygdrive/{drive}" : $"/cygdrive/{drive}/{rest}";
        }

        return path;
    }

    /// <summary>
    /// Writes one line of the engine's own output into this service's log, at the engine's own
    /// severity.
    /// </summary>
    /// <remarks>
    /// Both standard output and standard error of the engine arrive here. A line whose text after
    /// the first <c>": "</c> begins with <c>ERROR:</c>, <c>WARNING:</c> or <c>INFO:</c> is logged
    /// at that severity; any other line lands at debug.
    ///
    /// Lines that the service itself provoked are recognised rather than matched by text, so
    /// they keep their evidence value without arriving as faults — see
    /// <see cref="BelteRia.Guacamole.ProvokedHandshakeFailures"/>.
    /// </remarks>
    internal void WriteEngineLine(string? line)
    {
        // Blank lines, and the null that signals the end of a stream, are dropped.
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        var level = LogLevel.Debug;

        // Only the first ": " counts, so a severity word later in the message does not change the
        // level.
        var marker = line.IndexOf(": ", StringComparison.Ordinal);
        if (marker >= 0)
        {
            // The prefixes are case-sensitive: error: in lower case stays at debug.
            var severity = line.AsSpan(marker + 2);
            if (severity.StartsWith("ERROR:".AsSpan(), StringComparison.Ordinal))
            {
                level = LogLevel.Error;
            }
            else if (severity.StartsWith("WARNING:".AsSpan(), StringComparison.Ordinal))
            {
                level = LogLevel.Warning;
            }
            else if (severity.StartsWith("INFO:".AsSpan(), StringComparison.Ordinal))
            {
                level = LogLevel.Information;
            }
        }

        // Claimed before logging at the engine's level, because a health probe's deliberate early
        // close is not whatever severity the engine happened to stamp it with.
        if (level == LogLevel.Error && provoked.TryAttribute(line))
        {
            logger.LogDebug(
                "RDP engine: {EngineMessage} -- provoked by our own health probe, which closes the handshake without connecting because completing it would open a real RDP session. Not a fault.",
                line);
            return;
        }

        logger.Log(level, "RDP engine: {EngineMessage}", line);
    }
}
