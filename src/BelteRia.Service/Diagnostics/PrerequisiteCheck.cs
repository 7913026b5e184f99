using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;

namespace BelteRia.Service.Diagnostics;

/// <summary>
/// Verifies the host before anything is registered or started.
/// </summary>
/// <remarks>
/// <para>
/// The installer used to read only the .NET runtime registry keys, so a host whose configured
/// portal port was already taken installed successfully and then sat in a service crash loop,
/// and a host with no engine installed accepted the installation and failed at first logon. The
/// installer now runs this before it touches the system, and the service starter runs the same
/// check again afterwards — an MSI repair replaces files without running <c>install.ps1</c>.
/// </para>
/// <para>
/// The verdict is reported rather than merely returned: the lines are written to the console and
/// saved to a file, because a one-line "error 1603" is not something anyone can act on.
/// </para>
/// </remarks>
internal static class PrerequisiteCheck
{
    public const string Argument = "--check-prerequisites";

    /// <summary>Enough headroom for the database, the audit log and print job spool.</summary>
    private const long RequiredFreeBytes = 500L * 1024 * 1024;

    /// <summary>
    /// Matched anywhere in the arguments and without regard to case.
    /// </summary>
    public static bool Requested(string[] args) =>
        args is not null && args.Any(a => string.Equals(a, Argument, StringComparison.OrdinalIgnoreCase));

    /// <returns>0 when every prerequisite is met, otherwise 1.</returns>
    public static int Run(string[] args)
    {
        // Missing or non-numeric values fall back to the HTTPS and RDP defaults.
        var port = IntArgument(args, "--port") ?? 443;
        var rdpPort = IntArgument(args, "--rdp-port") ?? 3389;

        var report = new StringBuilder();
        // Only Fail increments this; warnings never change the exit code.
        var blocking = 0;

        void Fail(string message)
        {
            report.AppendLine(CultureInfo.InvariantCulture, $"FAIL   {message}");
            blocking++;
        }

        void Warn(string message) => report.AppendLine(CultureInfo.InvariantCulture, $"WARN   {message}");
        void Pass(string message) => report.AppendLine(CultureInfo.InvariantCulture, $"OK     {message}");

        // The portal is the one thing the installer knows in advance it will need.
        var portConflict = WhyThePortCannotBeBound(port);
        // Null means the bind succeeded and the probe socket has already been released.
        if (portConflict is null)
        {
            Pass($"TCP port {port} can be bound for the portal.");
        }
        else
        {
            Fail(portConflict);
        }

        // BelteRia's RDP engine connects to the host's own RDP service, so a host without it
        // enabled installs cleanly and then cannot serve a single session.
        if (CanConnect(IPAddress.Loopback, rdpPort))
        {
            Pass($"The local RDP service is listening on port {rdpPort}.");
        }
        else
        {
            // Only a warning, since Remote Desktop can be enabled after installation.
            Warn($"Nothing is listening on local TCP port {rdpPort}. BelteRia " +
                 "publishes this host's own RDP, so no session will open until Remote Desktop is enabled.");
        }

        // Relative to the service binaries: the engine is expected in a sibling engine\bin folder.
        var engine = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "engine", "bin", "guacd.exe"));
        if (File.Exists(engine))
        {
            Pass("The RDP engine is present.");
        }
        else
        {
            Fail($"The RDP engine is missing: {engine}. The installation is incomplete and no session could be opened.");
        }

        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(AppContext.BaseDirectory)!);
            // Whole megabytes, rounded down, used only in the report text.
            var freeMb = drive.AvailableFreeSpace / (1024 * 1024);
            if (drive.AvailableFreeSpace >= RequiredFreeBytes)
            {
                Pass($"{freeMb} MB free on {drive.Name}.");
            }
            else
            {
                Warn($"Only {freeMb} MB free on {drive.Name}. BelteRia stores its " +
                     "database, audit trail and print jobs on this volume.");
            }
        }
        catch (Exception ex)
        {
            Warn($"Could not determine free disk space: {ex.Message}");
        }

        // The certificate binding and the service manager both need administrative privilege.
        if (OperatingSystem.IsWindows())
        {
            // Skipped off Windows, so a non-Windows run reports no privilege line and does not
            // fail on it.
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                Pass($"Running with administrative privilege as {identity.Name}.");
            }
            else
            {
                // A blocking failure, because the bind probe and later steps need elevation.
                Fail($"Running as {identity.Name}, which is not an administrator. The results above may be incomplete.");
            }
        }

        var summary = blocking == 0
            ? "Prerequisites satisfied."
            : $"{blocking} prerequisite(s) not satisfied. Installation cannot continue.";

        report.AppendLine(summary);

        // Written to the console before saving, so the verdict is shown even if the file cannot be
        // written.
        Console.Out.Write(report.ToString());
        Save(report.ToString());

        // This is the process exit code the installer checks.
        return blocking == 0 ? 0 : 1;
    }

    private static void Save(string report)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BelteRia");

            Directory.CreateDirectory(folder);

            var path = Path.Combine(folder, "install-check.txt");
            // Overwritten on every run, so the file holds only the latest check.
            File.WriteAllText(path, $"BelteRia prerequisite check, {DateTimeOffset.UtcNow:u}{Environment.NewLine}{Environment.NewLine}{report}");

            // Any failure writing the file is reported and swallowed; it never changes the
            // verdict.
            Console.Out.WriteLine($"Report written to {path}");
        }
        catch (Exception ex)
        {
            Console.Out.WriteLine($"Could not write the report file: {ex.Message}");
        }
    }

    /// <summary>
    /// Explains why the port cannot be bound, by probing the bind itself rather than by guessing
    /// at one likely cause, or returns null when it can be.
    /// </summary>
    /// <remarks>
    /// Two causes look identical from an installer's point of view: another process holds the
    /// port, or Windows has reserved the range (for example Hyper-V's dynamic-port allocations).
    /// A machine's own <c>Settings.psd1</c> can carry any port it likes, so enumerating reserved
    /// ranges answers a question about the machine rather than about this one, and can name
    /// Hyper-V when Hyper-V is not the cause. Attempting the bind and reporting what refused it
    /// says what is actually true on this host.
    /// </remarks>
    private static string? WhyThePortCannotBeBound(int port)
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Binds to every IPv4 interface, the same as the portal's default address.
            socket.Bind(new IPEndPoint(IPAddress.Any, port));
            // Listen is attempted as well because some refusals only appear at listen time.
            socket.Listen(1);
            return null;
        }
        catch (SocketException ex)
        {
            // The lookup runs only after a failed bind, to name the holder.
            var owner = WhoIsListeningOn(port);

            // A cause this check can name is reported as one; anything else is reported as the
            // facts, without asserting a mechanism that was not established.
            if (owner is not null)
            {
                return $"TCP port {port} is already in use by {owner}. Choose another " +
                       "port for the portal, or stop whatever is using this one. The portal cannot share a port.";
            }

            return $"TCP port {port} cannot be bound: {ex.SocketErrorCode} " +
                   $"({ex.NativeErrorCode}) — {ex.Message} Nothing is " +
                   "listening on it, so it may be inside a range reserved by Windows " +
                   "(netsh int ipv4 show excludedportrange protocol=tcp), or a previous listener may still be closing.";
        }
    }

    /// <summary>The process holding a local listener on <paramref name="port"/>, if one is visible.</summary>
    private static string? WhoIsListeningOn(int port)
    {
        var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
        // Compared by port only, so a listener on any local address counts.
        if (!listeners.Any(endpoint => endpoint.Port == port))
        {
            return null;
        }

        // netstat is present on every supported Windows and reports the owning process by id,
        // which is then resolved.
        var pid = ListenerProcessId(port);
        if (pid is null)
        {
            return $"another process on port {port}";
        }

        try
        {
            using var process = Process.GetProcessById(pid.Value);
            // Formatted with .exe appended because ProcessName omits the extension.
            return $"{process.ProcessName}.exe (pid {pid})";
        }
        catch (Exception)
        {
            // The process may have exited or be inaccessible; the bare pid is still reported.
            return $"pid {pid}";
        }
    }

    /// <summary>The pid owning a listener on <paramref name="port"/>, via <c>netstat</c>.</summary>
    private static int? ListenerProcessId(int port)
    {
        try
        {
            var start = new ProcessStartInfo("netstat.exe", "-ano -p tcp")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(start);
            if (process is null)
            {
                return null;
            }

            // Expected netstat columns: protocol, local address, foreign address, state, pid, so
            // the match is on the second field's suffix and the pid is the last field.
            var marker = ":" + port.ToString(CultureInfo.InvariantCulture);
            string? line;
            while ((line = process.StandardOutput.ReadLine()) is not null)
            {
                // Only LISTENING lines are considered; connections in other states are skipped.
                if (!line.Contains("LISTENING", StringComparison.Ordinal))
                {
                    continue;
                }

                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The suffix match uses the colon as well, so port 443 does not match 8443.
                if (fields.Length >= 5
                    && fields[1].EndsWith(marker, StringComparison.Ordinal)
                    && int.TryParse(fields[^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var processId))
                {
                    // Output may not have been read to the end, so the wait is bounded rather than
                    // waiting for exit indefinitely.
                    process.WaitForExit(5_000);
                    return processId;
                }
            }

            process.WaitForExit(5_000);
        }
        catch (Exception)
        {
            // A failed lookup only means the owner goes unnamed.
        }

        return null;
    }

    /// <summary>Attempts a TCP connection with a short timeout.</summary>
    private static bool CanConnect(IPAddress address, int port)
    {
        try
        {
            using var client = new TcpClient();
            // Wait returning false after three seconds counts as unreachable; the pending connect
            // is abandoned when the client is disposed.
            return client.ConnectAsync(address, port).Wait(TimeSpan.FromSeconds(3)) && client.Connected;
        }
        catch (SocketException)
        {
            return false;
        }
        catch (AggregateException)
        {
            // A refused connection surfaces here, wrapped, because the task is waited
            // synchronously.
            return false;
        }
    }

    private static int? IntArgument(string[] args, string name)
    {
        // Stops one short of the end because each name needs a following value; a trailing name is
        // ignored.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }

        return null;
    }
}
