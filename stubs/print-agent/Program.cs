// Stands in for the Print Client, the tray program that runs on users' PCs and is not in this
// repository. It speaks the client's side of the print-agent protocol so that the service's
// enrolment route, /ws/print-agents, the binding broker and the job tracker run their real paths:
//
//   print-agent enroll --server URL --code CODE [--machine NAME] --folder DIR [--thumbprint HEX]
//   print-agent run --server URL --folder DIR [--printer NAME]... [--deny] [--fail-jobs] [--thumbprint HEX]
//
// "enroll" redeems a code an administrator issued and keeps the agent id and token in DIR/agent.json.
// "run" connects with that token, says hello, publishes its printers (the first is the default;
// without --printer, one named "Stand-in PDF"), allows each binding request (--deny refuses), and
// saves each job's PDF in DIR, answering printed, or printed:false with --fail-jobs so that the
// service replays the job to the browser. No printer stands behind it. A certificate this machine
// does not trust (the service's self-signed one) is accepted only by the thumbprint given with
// --thumbprint, which the service logs at its start (SHA-1, or SHA-256).
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using BelteRia.Printing.Enrollment;
using BelteRia.Printing.Protocol;

const string Usage =
    "USAGE: print-agent enroll --server URL --code CODE [--machine NAME] --folder DIR [--thumbprint HEX]\n" +
    "       print-agent run --server URL --folder DIR [--printer NAME]... [--deny] [--fail-jobs] [--thumbprint HEX]";

var command = args.Length > 0 ? args[0] : string.Empty;
string? server = null, code = null, folder = null, thumbprint = null;
var machine = Environment.MachineName;
var printers = new List<string>();
bool deny = false, failJobs = false;
for (var i = 1; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--server" when i + 1 < args.Length: server = args[++i]; break;
        case "--code" when i + 1 < args.Length: code = args[++i]; break;
        case "--machine" when i + 1 < args.Length: machine = args[++i]; break;
        case "--folder" when i + 1 < args.Length: folder = args[++i]; break;
        case "--printer" when i + 1 < args.Length: printers.Add(args[++i]); break;
        case "--thumbprint" when i + 1 < args.Length: thumbprint = args[++i]; break;
        case "--deny": deny = true; break;
        case "--fail-jobs": failJobs = true; break;
        default: command = string.Empty; break;
    }
}
if (command is not ("enroll" or "run") || folder is null
    || !Uri.TryCreate(server, UriKind.Absolute, out var serverUri) || serverUri.Scheme != Uri.UriSchemeHttps)
{
    Console.Error.WriteLine(Usage);
    return 2;
}

using var handler = new SocketsHttpHandler();
handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, errors) => Trusts(certificate, errors, thumbprint);
try
{
    return command == "enroll"
        ? await EnrollAsync(handler, serverUri, code, machine, folder)
        : await RunAsync(handler, serverUri, folder, printers.Count == 0 ? ["Stand-in PDF"] : printers, deny, failJobs);
}
catch (Exception exception) when (exception is HttpRequestException or WebSocketException or IOException
    or InvalidDataException or JsonException or UnauthorizedAccessException)
{
    var inner = exception.InnerException?.Message ?? string.Empty;
    Console.Error.WriteLine($"print-agent: {exception.Message}{(exception.Message.Contains(inner) ? "" : " " + inner)}");
    return 1;
}

// POST /api/print-agents/enroll {code, machineName} → {agentId, token}, kept in the folder.
static async Task<int> EnrollAsync(HttpMessageHandler handler, Uri server, string? code, string machine, string folder)
{
    machine = machine.Trim();
    if (!EnrollmentCode.TryNormalize(code, out var normalized) || !PrinterNameRule.IsAcceptable(machine))
    {
        Console.Error.WriteLine("print-agent: give a code as issued (such as K7QD-9MXA-3RTF) and a machine name without control characters.");
        return 2;
    }
    using var http = new HttpClient(handler, disposeHandler: false) { BaseAddress = server };
    using var response = await http.PostAsJsonAsync(
        "/api/print-agents/enroll", new { code = normalized, machineName = machine }, PrintAgentProtocol.Json);
    if (!response.IsSuccessStatusCode)
    {
        Console.Error.WriteLine($"print-agent: enrolment refused, {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return 1;
    }
    var enrolled = await response.Content.ReadFromJsonAsync<EnrolledAgent>(PrintAgentProtocol.Json)
        ?? throw new JsonException("The enrolment answer was empty.");
    Directory.CreateDirectory(folder);
    var path = Path.Combine(folder, EnrolledAgent.FileName);
    await File.WriteAllTextAsync(path, JsonSerializer.Serialize(enrolled with { MachineName = machine }, PrintAgentProtocol.Json));
    if (!OperatingSystem.IsWindows())
    {
        // The token is the agent's only credential.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
    Console.WriteLine($"Enrolled \"{machine}\" as print agent {enrolled.AgentId}; its token is kept in {path}.");
    return 0;
}

// /ws/print-agents: hello, then printers after the welcome, then binding requests and jobs until
// the connection ends. The first Ctrl+C closes the connection cleanly; a second one ends the process.
static async Task<int> RunAsync(HttpMessageHandler handler, Uri server, string folder, IReadOnlyList<string> printers, bool deny, bool failJobs)
{
    var path = Path.Combine(folder, EnrolledAgent.FileName);
    if (!File.Exists(path))
    {
        Console.Error.WriteLine($"print-agent: {path} does not exist; run \"enroll\" first.");
        return 1;
    }
    var agent = JsonSerializer.Deserialize<EnrolledAgent>(await File.ReadAllTextAsync(path), PrintAgentProtocol.Json)
        ?? throw new JsonException($"{path} is empty.");
    if (printers.FirstOrDefault(name => !PrinterNameRule.IsAcceptable(name)) is { } refused)
    {
        Console.Error.WriteLine($"print-agent: \"{refused}\" is not an acceptable printer name.");
        return 2;
    }

    using var socket = new ClientWebSocket();
    socket.Options.AddSubProtocol("qualavo-print-agent");
    socket.Options.SetRequestHeader("X-Qualavo-Print-Agent", agent.Token);
    using var invoker = new HttpMessageInvoker(handler, disposeHandler: false);
    await socket.ConnectAsync(new UriBuilder(server) { Scheme = "wss", Path = "/ws/print-agents" }.Uri, invoker, CancellationToken.None);
    var stopping = false;
    Console.CancelKeyPress += (_, e) =>
    {
        e.Cancel = !stopping;
        stopping = true;
        _ = socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Stopped.", CancellationToken.None);
    };

    await SendAsync(socket, new AgentMessage
    {
        Kind = AgentMessage.KindHello,
        // The only version the service speaks (PrintAgentEndpoints refuses any other).
        ProtocolVersion = 1,
        MachineName = agent.MachineName,
        AgentVersion = $"stand-in {typeof(EnrolledAgent).Assembly.GetName().Version}",
    });
    while (await ReceiveAsync(socket) is { } received)
    {
        var message = received.Type == WebSocketMessageType.Text
            ? JsonSerializer.Deserialize<GatewayMessage>(received.Data, PrintAgentProtocol.Json)
            : null;
        switch (message?.Kind)
        {
            case GatewayMessage.KindWelcome:
                await SendAsync(socket, new AgentMessage
                {
                    Kind = AgentMessage.KindPrinters,
                    Printers = printers.Select((name, index) => new PublishedPrinter(name, IsDefault: index == 0)).ToList(),
                });
                Console.WriteLine($"Connected as print agent {message.AgentId}; published {string.Join(", ", printers.Select(name => $"\"{name}\""))}.");
                break;
            case GatewayMessage.KindRefused:
                Console.Error.WriteLine($"print-agent: the service refused this agent: {message.Reason}");
                return 1;
            case GatewayMessage.KindBindingRequest:
                Console.WriteLine($"{message.RequestedBy} asks to print here: {(deny ? "refused (--deny)" : "allowed")}.");
                await SendAsync(socket, new AgentMessage
                {
                    Kind = AgentMessage.KindBindingDecision,
                    BindingId = message.BindingId,
                    Allowed = !deny,
                });
                break;
            case GatewayMessage.KindJob:
                await PrintAsync(socket, message, folder, failJobs);
                break;
            default:
                Console.WriteLine($"Ignored a {received.Type} message of kind \"{message?.Kind}\".");
                break;
        }
    }
    Console.WriteLine("The connection is closed.");
    return 0;
}

// A job's PDF is the next message, exactly job.Bytes long; it is saved, then answered.
static async Task PrintAsync(WebSocket socket, GatewayMessage job, string folder, bool failJobs)
{
    var pdf = await ReceiveAsync(socket) ?? throw new InvalidDataException("The connection closed before the job's PDF.");
    string? reason = null;
    if (pdf.Type != WebSocketMessageType.Binary || pdf.Data.Length != job.Bytes)
    {
        reason = $"Expected a PDF of {job.Bytes} bytes, received a {pdf.Type} message of {pdf.Data.Length}.";
    }
    else
    {
        var path = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{string.Concat((job.JobId ?? "").Where(char.IsAsciiLetterOrDigit))}.pdf");
        try
        {
            await File.WriteAllBytesAsync(path, pdf.Data);
            Console.WriteLine($"Job {job.JobId} for \"{job.Printer}\": {pdf.Data.Length} bytes saved to {path}.");
            reason = failJobs ? "The stand-in Print Client runs with --fail-jobs." : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            reason = $"Could not save the PDF: {exception.Message}";
        }
    }
    Console.WriteLine($"Job {job.JobId}: answered {(reason is null ? "printed" : $"not printed ({reason})")}.");
    await SendAsync(socket, new AgentMessage
    {
        Kind = AgentMessage.KindJobResult,
        JobId = job.JobId,
        Printed = reason is null,
        Reason = reason,
    });
}

static Task SendAsync(WebSocket socket, AgentMessage message) =>
    socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, PrintAgentProtocol.Json), WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);

// One whole message, whatever the number of frames (a job's PDF is up to 64 MiB); null once closed.
static async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync(WebSocket socket)
{
    const int MaximumBytes = 64 << 20;
    var buffer = new byte[64 * 1024];
    using var message = new MemoryStream();
    while (true)
    {
        var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
        if (received.MessageType == WebSocketMessageType.Close)
        {
            if (socket.State == WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            return null;
        }
        if (message.Length + received.Count > MaximumBytes)
        {
            throw new InvalidDataException($"The service sent a message over {MaximumBytes} bytes.");
        }
        message.Write(buffer, 0, received.Count);
        if (received.EndOfMessage)
        {
            return (received.MessageType, message.ToArray());
        }
    }
}

// A certificate this machine trusts passes; any other only by the thumbprint given.
static bool Trusts(X509Certificate? certificate, SslPolicyErrors errors, string? thumbprint)
{
    if (errors == SslPolicyErrors.None)
    {
        return true;
    }
    if (certificate is null)
    {
        return false;
    }
    var sha1 = certificate.GetCertHashString();
    var given = string.Concat((thumbprint ?? "").Where(char.IsAsciiHexDigit)).ToUpperInvariant();
    if (given == sha1 || given == certificate.GetCertHashString(HashAlgorithmName.SHA256))
    {
        return true;
    }
    Console.Error.WriteLine($"print-agent: the service's certificate is not trusted here ({errors}); its thumbprint is {sha1}. If the service logged that thumbprint at its start, pass --thumbprint {sha1}.");
    return false;
}

/// <summary>What enrolment gave this agent, as kept in its folder.</summary>
internal sealed record EnrolledAgent(string AgentId, string Token, string? MachineName)
{
    public const string FileName = "agent.json";
}
