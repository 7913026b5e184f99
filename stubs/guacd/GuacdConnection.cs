using System.Globalization;
using System.Net.Sockets;
using System.Text;
using BelteRia.Guacamole;

namespace BelteRia.Stubs.Guacd;

/// <summary>
/// One client of the stand-in: guacd's handshake, then a plain desktop in place of the RDP
/// session, kept alive until the client disconnects or hangs up, or the session is logged off.
/// </summary>
internal sealed class GuacdConnection(TcpClient client)
{
    private const string ProtocolVersion = "VERSION_1_5_0";

    /// <summary>
    /// The names SessionFactory.BuildParameters sends and the password the connector adds, so each
    /// comes back in "connect".
    /// </summary>
    private static readonly string[] RdpParameters =
    [
        "hostname", "port", "domain", "username", "password", "security", "ignore-cert", "resize-method",
        "enable-printing", "printer-name", "printer-names", "disable-copy", "disable-paste", "client-name",
        "initial-program",
    ];

    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(15);

    // The tunnel counts as unstable after 1.5 s without a sync, so one goes out on every tick.
    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(500);

    private readonly SemaphoreSlim sending = new(1, 1);
    private NetworkStream stream = null!;
    private int width = 1024;
    private int height = 768;

    public async Task RunAsync()
    {
        using (client)
        {
            stream = client.GetStream();
            var reader = new GuacamoleInstructionReader(stream, 8192, 65536);
            Dictionary<string, string>? parameters;
            try
            {
                using var handshake = new CancellationTokenSource(HandshakeTimeout);
                parameters = await HandshakeAsync(reader, handshake.Token);
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or GuacamoleProtocolException)
            {
                // The health probe closes here on purpose, after "args".
                GuacdLog.Write(GuacdLevel.Error, "Handshake failed, \"connect\" instruction was not received.");
                return;
            }
            if (parameters is not null)
            {
                await ServeAsync(reader, parameters);
            }
        }
    }

    /// <summary>Returns the connect parameters by name, or null when the protocol was refused.</summary>
    private async Task<Dictionary<string, string>?> HandshakeAsync(GuacamoleInstructionReader reader, CancellationToken cancellationToken)
    {
        var select = await reader.ReadAsync(cancellationToken) ?? throw new EndOfStreamException();
        if (select.Opcode != "select" || select.Arguments is not ["rdp"])
        {
            var refusal = select.Opcode == "select"
                ? $"Protocol \"{string.Join(',', select.Arguments)}\" is not supported"
                : $"Expected \"select\", got \"{select.Opcode}\"";
            GuacdLog.Write(GuacdLevel.Error, refusal);
            await SendAsync([new("error", refusal, GuacamoleStatus.ClientBadRequest.ToString(CultureInfo.InvariantCulture))], cancellationToken);
            return null;
        }
        await SendAsync([new("args", [ProtocolVersion, .. RdpParameters])], cancellationToken);

        while (true)
        {
            var instruction = await reader.ReadAsync(cancellationToken) ?? throw new EndOfStreamException();
            if (instruction.Opcode == "size")
            {
                _ = TryResize(instruction.Arguments);
            }
            else if (instruction.Opcode == "connect")
            {
                // The values follow the order of "args", after the version when the client names one.
                var skip = instruction.Arguments is [var first, ..] && first.StartsWith("VERSION_", StringComparison.Ordinal) ? 1 : 0;
                var values = instruction.Arguments.Skip(skip).ToArray();
                return RdpParameters.Select((name, index) => (name, value: index < values.Length ? values[index] : ""))
                    .ToDictionary(pair => pair.name, pair => pair.value);
            }
            // audio, video, image, timezone and name only describe the client, which a drawn
            // desktop does not need.
        }
    }

    private async Task ServeAsync(GuacamoleInstructionReader reader, Dictionary<string, string> parameters)
    {
        var id = "$" + Guid.NewGuid();
        GuacdLog.Write(GuacdLevel.Info, $"Creating new client for protocol \"rdp\", user \"{parameters["domain"]}\\{parameters["username"]}\"");
        GuacdLog.Write(GuacdLevel.Info, $"Connection ID is \"{id}\"");
        using var record = InteractiveSessionRecord.Create(parameters["username"], parameters["domain"], parameters["client-name"]);
        using var ended = new CancellationTokenSource();
        var keepAlive = Task.CompletedTask;
        try
        {
            await SendAsync([new("ready", id), .. Frame()], ended.Token);
            keepAlive = KeepAliveAsync(record, id, ended);
            while (await reader.ReadAsync(ended.Token) is { } instruction && instruction.Opcode != "disconnect")
            {
                // mouse, key, sync, ack, clipboard, blob and end find nothing behind the desktop.
                if (instruction.Opcode == "size" && TryResize(instruction.Arguments))
                {
                    await SendAsync(Frame(), ended.Token);
                }
            }
        }
        catch (GuacamoleProtocolException exception)
        {
            GuacdLog.Write(GuacdLevel.Warning, $"Connection \"{id}\" sent a malformed instruction: {exception.Message}");
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException)
        {
            // The client hung up, or the session was logged off.
        }
        finally
        {
            await ended.CancelAsync();
            await keepAlive;
        }
        GuacdLog.Write(GuacdLevel.Info, $"Connection \"{id}\" removed.");
    }

    private async Task KeepAliveAsync(InteractiveSessionRecord? record, string id, CancellationTokenSource ended)
    {
        using var timer = new PeriodicTimer(Tick);
        try
        {
            while (await timer.WaitForNextTickAsync(ended.Token))
            {
                if (record is not null && !record.IsPresent())
                {
                    GuacdLog.Write(GuacdLevel.Info, $"Session {record.Number} was logged off; closing connection \"{id}\"");
                    break;
                }
                await SendAsync([Sync()], ended.Token);
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException)
        {
        }
        // Ends the read loop too, however this loop ended.
        await ended.CancelAsync();
    }

    private bool TryResize(IReadOnlyList<string> arguments)
    {
        if (arguments.Count >= 2
            && int.TryParse(arguments[0], NumberStyles.None, CultureInfo.InvariantCulture, out var newWidth) && newWidth > 0
            && int.TryParse(arguments[1], NumberStyles.None, CultureInfo.InvariantCulture, out var newHeight) && newHeight > 0)
        {
            (width, height) = (newWidth, newHeight);
            return true;
        }
        return false;
    }

    /// <summary>The whole desktop: the default layer at the current size, filled, then a sync.</summary>
    private GuacamoleInstruction[] Frame()
    {
        var w = width.ToString(CultureInfo.InvariantCulture);
        var h = height.ToString(CultureInfo.InvariantCulture);
        return
        [
            new("size", "0", w, h),
            new("rect", "0", "0", "0", w, h),
            new("cfill", "14", "0", "40", "80", "120", "255"),
            Sync(),
        ];
    }

    private static GuacamoleInstruction Sync() =>
        new("sync", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));

    private async Task SendAsync(IEnumerable<GuacamoleInstruction> instructions, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(string.Concat(instructions.Select(instruction => instruction.Encode())));
        await sending.WaitAsync(cancellationToken);
        try
        {
            await stream.WriteAsync(bytes, cancellationToken);
        }
        finally
        {
            sending.Release();
        }
    }
}
