// Stands in for guacd, Apache Guacamole's proxy daemon, which is not served here. It speaks
// guacd's side of the Guacamole protocol so that GuacdSupervisor, GuacdHealthProbe, the connector
// and the tunnel run their real paths, and it logs in guacd's format. No RDP server stands behind
// it: after the handshake it draws a plain desktop of the size asked and keeps it alive until the
// client disconnects or the session's record is removed (a log-off). See GuacdConnection and
// InteractiveSessionRecord.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using BelteRia.Stubs.Guacd;

var host = "127.0.0.1";
var port = 4822;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "-b" when i + 1 < args.Length:
            host = args[++i];
            break;
        case "-l" when i + 1 < args.Length && int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out port):
            i++;
            break;
        case "-L" when i + 1 < args.Length && GuacdLog.TrySetLevel(args[i + 1]):
            i++;
            break;
        case "-f":
            // Always in the foreground, so the flag changes nothing.
            break;
        default:
            Console.Error.WriteLine("USAGE: guacd [-b HOST] [-l PORT] [-f] [-L LEVEL]");
            return 1;
    }
}

TcpListener listener;
try
{
    var address = IPAddress.TryParse(host, out var literal) ? literal : Dns.GetHostAddresses(host)[0];
    listener = new TcpListener(address, port);
    listener.Start();
}
catch (Exception exception) when (exception is SocketException or ArgumentException)
{
    GuacdLog.Write(GuacdLevel.Error, $"Unable to bind socket to host {host}, port {port}: {exception.Message}");
    return 1;
}

GuacdLog.Write(GuacdLevel.Info, "Guacamole proxy daemon (guacd) stand-in started: no RDP server stands behind it");
GuacdLog.Write(GuacdLevel.Info, $"Listening on host {host}, port {port}");
InteractiveSessionRecord.RemoveLeftovers();

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        try
        {
            await new GuacdConnection(client).RunAsync();
        }
        catch (Exception exception)
        {
            GuacdLog.Write(GuacdLevel.Error, $"Connection failed: {exception.Message}");
        }
    });
}

internal enum GuacdLevel
{
    Trace,
    Debug,
    Info,
    Warning,
    Error,
}

/// <summary>
/// Writes lines as guacd does in the foreground, <c>guacd[pid]: LEVEL:\tmessage</c>, on standard
/// error, leaving out those below the level chosen with <c>-L</c>.
/// </summary>
internal static class GuacdLog
{
    private static GuacdLevel threshold = GuacdLevel.Info;

    public static bool TrySetLevel(string name) =>
        Enum.TryParse(name, ignoreCase: true, out threshold) && Enum.IsDefined(threshold);

    public static void Write(GuacdLevel level, string message)
    {
        if (level >= threshold)
        {
            Console.Error.WriteLine($"guacd[{Environment.ProcessId}]: {level.ToString().ToUpperInvariant()}:\t{message}");
        }
    }
}
