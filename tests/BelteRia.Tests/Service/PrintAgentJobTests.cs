/*
 * Exercises the print-agent side of the host. This covers enrolment over HTTP with one-time codes,
 * and the agent WebSocket handshake of hello, then welcome or refusal, then a printer list. It
 * also covers the consent request a session launch sends the agent, and where the tunnel sends a
 * print stream coming from the engine side. Agent plays the client end of the socket, sending and
 * reading JSON text with the protocol's serializer options. ReceiveAsync joins frames into whole
 * messages, and PairAsync gives loopback TCP pairs so a real tunnel relays between a fake engine
 * and a fake browser. Results are read from host services and captured log lines, polled with
 * Eventually because the host handles agent messages asynchronously.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using BelteRia.Domain.Authorization;
using BelteRia.Domain.Printing;
using BelteRia.Domain.Resources;
using BelteRia.Guacamole;
using BelteRia.Printing.Protocol;
using BelteRia.Service.Api;
using BelteRia.Service.Printing;
using BelteRia.Service.Sessions;
using Microsoft.Extensions.DependencyInjection;

namespace BelteRia.Tests.Service;

/// <summary>The print agent's jobs, talking the protocol as the Print Client does.</summary>
[Collection("service")]
public sealed class PrintAgentJobTests(ServiceFactory factory) : IClassFixture<ServiceFactory>
{
    /// <summary>
    /// Codes are issued and resources granted for this SID. The binding check later looks it up for
    /// the admin sign-in, so it must be the SID of the account that signs in as admin.
    /// </summary>
    private const string AdminSid = "S-1-5-21-3245948582-1510619197-3615040772-1001";

    /// <summary>
    /// Every await in a test shares this deadline, so a socket read that never completes fails the
    /// test after 30 seconds.
    /// </summary>
    private readonly CancellationToken ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    private ConnectedPrintAgents Connected => factory.Services.GetRequiredService<ConnectedPrintAgents>();

    [Fact]
    public async Task An_issued_code_enrols_one_agent_and_a_bad_machine_name_leaves_it_unspent()
    {
        using var http = factory.CreateClient();
        // One code is used for all three attempts. The order matters: the bad name must come
        // first, and its refusal must leave the code unspent for the padded name.
        var code = factory.Services.GetRequiredService<EnrollmentCodeStore>().Issue(AdminSid);

        using var badName = await EnrolAsync(http, code, "PC-1\nInjected");
        // Leading and trailing blanks are accepted and trimmed; the store lookup below finds
        // "PC-1".
        using var enrolled = await EnrolAsync(http, code, " PC-1 ");
        using var again = await EnrolAsync(http, code, "PC-2");

        Assert.Equal(HttpStatusCode.BadRequest, badName.StatusCode);
        Assert.Equal("invalid-machine-name", (await badName.Content.ReadFromJsonAsync<JsonElement>(ct)).GetProperty("error").GetString());
        var agent = await enrolled.Content.ReadFromJsonAsync<EnrollPrintAgentResponse>(ct);
        // The agent id is 32 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{32}$", agent!.AgentId);
        Assert.False(string.IsNullOrWhiteSpace(agent.Token));
        Assert.Equal("PC-1", (await factory.Services.GetRequiredService<IPrintAgentStore>().FindByTokenAsync(agent.Token, ct))?.MachineName);
        // A second use of a spent code is 403 with its own error string, unlike the 400 for the
        // name.
        Assert.Equal(HttpStatusCode.Forbidden, again.StatusCode);
        Assert.Equal("invalid-code", (await again.Content.ReadFromJsonAsync<JsonElement>(ct)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task An_enrolled_agent_is_welcomed_and_its_acceptable_printers_are_published()
    {
        // Each call issues its own code, so enrolments in different tests never compete for one.
        var enrolled = await EnrolAsync("PC-3");
        using var agent = new Agent(enrolled.AgentId, await ConnectAsync(enrolled.Token), ct);

        // The hello carries a machine name other than the enrolled one; the published agent keeps
        // the enrolled name.
        await agent.SendAsync(new AgentMessage { Kind = AgentMessage.KindHello, ProtocolVersion = 1, MachineName = "other", AgentVersion = "test" });
        var welcome = await agent.ReceiveAsync();
        await agent.SendAsync(new AgentMessage
        {
            Kind = AgentMessage.KindPrinters,
            Printers = [new("Office", false), new("Bad\nName", false), new("Home", true)],
        });

        Assert.Equal((GatewayMessage.KindWelcome, enrolled.AgentId), (welcome.Kind, welcome.AgentId));
        // Printer lists are handled asynchronously, so the test polls until some printers show up.
        await ServiceFactory.Eventually(() => Connected.Find(enrolled.AgentId)?.Printers.Count > 0);
        var published = Connected.Find(enrolled.AgentId)!;
        Assert.Equal(["Office", "Home"], published.Printers.Select(p => p.Name));
        Assert.Equal("PC-3", published.MachineName);
    }

    [Fact]
    public async Task A_wrong_token_a_first_message_other_than_hello_and_another_protocol_version_are_refused()
    {
        // The test server's WebSocket client reports a refused upgrade as an exception whose
        // message holds the status code.
        var wrongToken = await Assert.ThrowsAsync<InvalidOperationException>(() => ConnectAsync("not-a-token"));
        Assert.Contains("401", wrongToken.Message);

        // One case is a hello with protocol version 2; the other is a printer list sent before any
        // hello.
        foreach (var first in new[]
                 {
                     new AgentMessage { Kind = AgentMessage.KindHello, ProtocolVersion = 2, MachineName = "PC-4" },
                     new AgentMessage { Kind = AgentMessage.KindPrinters, Printers = [new("Office", true)] },
                 })
        {
            // A fresh enrolment per case, so the second case does not meet what the first one left
            // behind.
            var enrolled = await EnrolAsync("PC-4");
            using var agent = new Agent(enrolled.AgentId, await ConnectAsync(enrolled.Token), ct);

            await agent.SendAsync(first);

            var refused = await agent.ReceiveAsync();
            Assert.Equal(GatewayMessage.KindRefused, refused.Kind);
            Assert.False(string.IsNullOrWhiteSpace(refused.Reason));
            // After the refusal, the agent is taken off the connected list.
            await ServiceFactory.Eventually(() => Connected.Find(enrolled.AgentId) is null);
        }
    }

    /// <summary>
    /// When allowed, the engine's parameters list both printers, in an order other than the one the
    /// agent sent. When refused, they hold the literal shown for no printers.
    /// </summary>
    [Theory]
    [InlineData(true, "printer-names=Home\nOffice,")]
    [InlineData(false, "printer-names=<vazio>,")]
    public async Task A_session_launched_with_the_agent_asks_its_consent_and_carries_its_printers_only_if_allowed(bool allowed, string toEngine)
    {
        using var agent = await OnlineAgentAsync();
        var agentId = agent.Id;
        var resource = await PublishDesktopAsync();
        using var http = factory.CreateClient();
        // Signing in as admin yields the ticket the session socket needs.
        using var login = await http.PostAsJsonAsync("/api/auth/login", new { userName = "admin", password = "Admin-Pass1" }, ct);
        var ticket = (await login.Content.ReadFromJsonAsync<JsonElement>(ct)).GetProperty("ticket").GetString();
        var launch = factory.Server.CreateWebSocketClient();
        launch.SubProtocols.Add(SessionTunnelEndpoints.SubProtocol);
        // The printAgent query value ties the launch to this agent, which makes the host send the
        // agent a binding request before going on.
        using var session = await launch.ConnectAsync(new UriBuilder(factory.Server.BaseAddress)
        {
            Scheme = "ws",
            Path = "ws/session",
            Query = $"ticket={ticket}&resource={resource.Id}&width=1024&height=768&printAgent={agentId}",
        }.Uri, ct);

        // The first message the online agent gets after the launch is that binding request.
        var request = await agent.ReceiveAsync();
        await agent.SendAsync(new AgentMessage { Kind = AgentMessage.KindBindingDecision, BindingId = request.BindingId, Allowed = allowed });

        Assert.Equal((GatewayMessage.KindBindingRequest, @"BELTERIA-HOST\admin"), (request.Kind, request.RequestedBy));
        // Resource names hold a fresh Guid, so exactly one captured line names this resource, even
        // though captured logs gather every test run on this fixture.
        await ServiceFactory.Eventually(() => factory.Logs.Lines.Any(l => l.Message.Contains($"on \"{resource.Name}\": ")));
        Assert.Contains(toEngine, factory.Logs.Lines.Single(l => l.Message.Contains($"on \"{resource.Name}\": ")).Message);
        // The "bound to" line naming "PC-5" and both printers appears only when consent was given.
        Assert.Equal(allowed, factory.Logs.Lines.Any(l => l.Message.Contains($"bound to print agent {agentId} (\"PC-5\") with 2 printer(s)")));
        // The decision is kept for this agent and SID only when it allows the binding.
        Assert.Equal(allowed, await factory.Services.GetRequiredService<IPrintAgentBindingStore>().IsConfirmedAsync(agentId, AdminSid, ct));
        session.Abort();
    }

    /// <summary>
    /// The number in the file name picks a device of the session. Null for printed means the agent
    /// never answers. A null printer means no job reaches the agent.
    /// </summary>
    [Theory]
    [InlineData("print-job.0.pdf", true, "Home")]
    [InlineData("print-job.1.pdf", false, "Office")]
    [InlineData("print-job.0.pdf", null, "Home")]      // no answer in time
    [InlineData("print-job.pdf", null, null)]          // the legacy name says no device, and there are two
    [InlineData("print-job.2.pdf", null, null)]        // not a device of this session
    public async Task A_print_stream_from_the_engine_prints_on_the_agent_or_is_replayed_to_the_browser(string filename, bool? printed, string? printer)
    {
        using var agent = await OnlineAgentAsync();
        // Resolution finishes only once the agent answers the request, so it is started without
        // awaiting and awaited after the decision is sent.
        var resolving = factory.Services.GetRequiredService<ISessionPrintBindings>().ResolveAsync(agent.Id, "S-1-5-21-1-2-3-1001", "ana", ct);
        var request = await agent.ReceiveAsync();
        await agent.SendAsync(new AgentMessage { Kind = AgentMessage.KindBindingDecision, BindingId = request.BindingId, Allowed = true });
        var binding = await resolving;
        // Without an answer the program's tracker waits two minutes; the same tracker with a shorter wait stands in for it.
        using var tracker = printed is null ? ActivatorUtilities.CreateInstance<PrintJobTracker>(factory.Services, TimeSpan.FromMilliseconds(1)) : null;
        // The tunnel must be built with that short tracker for its expiry to apply to this relay.
        var tunnel = tracker is null
            ? factory.Services.GetRequiredService<GuacamoleTunnel>()
            : ActivatorUtilities.CreateInstance<GuacamoleTunnel>(factory.Services, tracker);
        // Each pair is two ends of a real TCP connection. The engine side stays a raw stream,
        // while the browser side is wrapped below as client and server WebSockets without
        // keep-alive.
        var (engine, tunnelEngine) = await PairAsync();
        var (browserEnd, tunnelBrowserEnd) = await PairAsync();
        using var browser = WebSocket.CreateFromStream(browserEnd, isServer: false, "guacamole", Timeout.InfiniteTimeSpan);
        using var tunnelBrowser = WebSocket.CreateFromStream(tunnelBrowserEnd, isServer: true, "guacamole", Timeout.InfiniteTimeSpan);
        var connectionId = Guid.NewGuid().ToString("n");
        // The relay runs in the background until the engine end closes, and is awaited at the end.
        var relay = tunnel.RelayAsync(tunnelBrowser, tunnelEngine, connectionId, printBinding: binding, cancellationToken: ct);
        var pdf = "%PDF-1.4 one page"u8.ToArray();
        // A whole print stream on stream 3: a file header with the name under test, one base64
        // blob holding the PDF, then the end.
        var printStream = new GuacamoleInstruction("file", "3", "application/pdf", filename).Encode()
            + new GuacamoleInstruction("blob", "3", Convert.ToBase64String(pdf)).Encode()
            + new GuacamoleInstruction("end", "3").Encode();
        // Sent by the engine only after a successful print, so the browser's first message shows
        // whether the stream was replayed.
        var sync = new GuacamoleInstruction("sync", "1").Encode();

        await engine.WriteAsync(Encoding.UTF8.GetBytes(printStream), ct);
        // The buffer is exactly as long as the expected ack, so ReadExactlyAsync reads just that
        // instruction.
        var ack = new byte[new GuacamoleInstruction("ack", "3", "OK", "0").Encode().Length];
        await engine.ReadExactlyAsync(ack, ct);
        if (printer is not null)
        {
            var job = await agent.ReceiveAsync();
            // The job message gives the target printer and the byte count; the PDF itself follows
            // in its own binary frame.
            Assert.Equal((GatewayMessage.KindJob, printer, pdf.Length), (job.Kind, job.Printer, job.Bytes));
            Assert.Equal(pdf, await agent.ReceiveBinaryAsync());
            if (printed is { } answer)
            {
                await agent.SendAsync(new AgentMessage { Kind = AgentMessage.KindJobResult, JobId = job.JobId, Printed = answer, Reason = answer ? null : "Out of paper." });
            }
            else
            {
                // With no answer, the short tracker is swept until the job has expired.
                await ServiceFactory.Eventually(() => { tracker!.SweepExpired(); return tracker.Count == 0; });
            }

            if (printed == true)
            {
                await ServiceFactory.Eventually(() => factory.Logs.Lines.Any(l => l.Message.Contains($"Print job {job.JobId} came out on paper.")));
                // Written only after the success log line, so sync arrives in place of anything
                // replayed.
                await engine.WriteAsync(Encoding.UTF8.GetBytes(sync), ct);
            }
        }

        Assert.Equal("3.ack,1.3,2.OK,1.0;", Encoding.UTF8.GetString(ack));
        // After a print, the browser first sees the engine's sync. On refusal, timeout or no
        // device, it sees the original print stream unchanged.
        Assert.Equal(printed == true ? sync : printStream, Encoding.UTF8.GetString((await ReceiveAsync(browser, ct)).Data));
        // A session print-job line is logged only when the file name resolved to a device.
        Assert.Equal(printer is not null, factory.Logs.Lines.Any(l => l.Message.StartsWith($"Session {connectionId}: print job ")));
        // Closing the engine end makes the relay close the browser socket. Once the browser
        // completes the close, the relay ends with EngineClosed.
        engine.Dispose();
        Assert.Equal(WebSocketMessageType.Close, (await browser.ReceiveAsync(new byte[256], ct)).MessageType);
        await browser.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
        Assert.Equal(RelayOutcome.EngineClosed, await relay);
    }

    private Task<HttpResponseMessage> EnrolAsync(HttpClient http, string code, string machineName) =>
        http.PostAsJsonAsync(PrintAgentEndpoints.EnrollPath, new EnrollPrintAgentRequest(code, machineName), ct);

    private async Task<EnrollPrintAgentResponse> EnrolAsync(string machineName)
    {
        using var http = factory.CreateClient();
        using var response = await EnrolAsync(http, factory.Services.GetRequiredService<EnrollmentCodeStore>().Issue(AdminSid), machineName);
        // EnsureSuccessStatusCode throws on a refused enrolment, so callers always get a filled
        // response.
        return (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<EnrollPrintAgentResponse>(ct))!;
    }

    private Task<WebSocket> ConnectAsync(string token)
    {
        var client = factory.Server.CreateWebSocketClient();
        client.SubProtocols.Add("qualavo-print-agent");
        // The token travels in a header on the upgrade request.
        client.ConfigureRequest = request => request.Headers["X-Qualavo-Print-Agent"] = token;
        return client.ConnectAsync(new UriBuilder(factory.Server.BaseAddress) { Scheme = "ws", Path = "ws/print-agents" }.Uri, ct);
    }

    /// <summary>An enrolled agent on "PC-5", welcomed, with "Office" and the default "Home" published.</summary>
    private async Task<Agent> OnlineAgentAsync()
    {
        var enrolled = await EnrolAsync("PC-5");
        var agent = new Agent(enrolled.AgentId, await ConnectAsync(enrolled.Token), ct);
        // This hello has no machine name; the enrolled "PC-5" is what gets published.
        await agent.SendAsync(new AgentMessage { Kind = AgentMessage.KindHello, ProtocolVersion = 1 });
        Assert.Equal(GatewayMessage.KindWelcome, (await agent.ReceiveAsync()).Kind);
        await agent.SendAsync(new AgentMessage { Kind = AgentMessage.KindPrinters, Printers = [new("Office", false), new("Home", true)] });
        // The wait for both printers ensures later steps find them published.
        await ServiceFactory.Eventually(() => Connected.Find(enrolled.AgentId)?.Printers.Count == 2);
        return agent;
    }

    private async Task<PublishedResource> PublishDesktopAsync()
    {
        var resources = factory.Services.GetRequiredService<IPublishedResourceStore>();
        // A unique name lets log lines be matched to this session alone.
        var resource = new PublishedResource
        {
            Id = Guid.NewGuid(),
            Name = $"Desktop {Guid.NewGuid():n}",
            Kind = ResourceKind.Desktop,
            IsEnabled = true,
            CreatedAtUtc = DateTimeOffset.UtcNow,
        };
        await resources.SaveAsync(resource, ct);
        // Without the grant to this SID, the admin ticket could not launch the desktop.
        await resources.GrantAsync(new ResourceGrant { ResourceId = resource.Id, PrincipalSid = AdminSid, PrincipalDisplayName = "admin", CreatedAtUtc = DateTimeOffset.UtcNow }, ct);
        return resource;
    }

    /// <summary>One whole message, whatever the number of frames.</summary>
    private static async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        using var message = new MemoryStream();
        var buffer = new byte[16 * 1024];
        WebSocketReceiveResult received;
        do
        {
            // Frames are appended until one ends the message; the type returned is that of the
            // last frame.
            received = await socket.ReceiveAsync(buffer, ct);
            message.Write(buffer, 0, received.Count);
        }
        while (!received.EndOfMessage);
        return (received.MessageType, message.ToArray());
    }

    /// <summary>Two connected ends of a loopback stream.</summary>
    private static async Task<(Stream, Stream)> PairAsync()
    {
        // Port 0 lets the system pick a free port. Disposing the listener after the accept stops
        // only the listening socket, not the accepted connection.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        // The connect completes against the listener's backlog, so the accept that follows returns
        // at once.
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        return (client.GetStream(), server.GetStream());
    }

    /// <summary>The Print Client's side of the socket.</summary>
    private sealed class Agent(string id, WebSocket socket, CancellationToken ct) : IDisposable
    {
        public string Id => id;

        /// <summary>
        /// Each message goes out as one complete text frame.
        /// </summary>
        public Task SendAsync(AgentMessage message) =>
            socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, PrintAgentProtocol.Json), WebSocketMessageType.Text, endOfMessage: true, ct);

        public async Task<GatewayMessage> ReceiveAsync()
        {
            var (type, data) = await PrintAgentJobTests.ReceiveAsync(socket, ct);
            // Gateway messages are expected as text; ReceiveBinaryAsync below expects the job's
            // bytes as binary.
            Assert.Equal(WebSocketMessageType.Text, type);
            return JsonSerializer.Deserialize<GatewayMessage>(data, PrintAgentProtocol.Json)!;
        }

        public async Task<byte[]> ReceiveBinaryAsync()
        {
            var (type, data) = await PrintAgentJobTests.ReceiveAsync(socket, ct);
            Assert.Equal(WebSocketMessageType.Binary, type);
            return data;
        }

        public void Dispose() => socket.Dispose();
    }
}
