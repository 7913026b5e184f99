/*
 * Drives the running service end to end through one shared test host: a Guacamole WebSocket
 * launch, file transfer with the session's transfer token, the log-off routes, and the licence
 * status after start. The nested Host fixture publishes two desktops, grants one of them to both
 * test accounts, turns transfer on with a 1024-byte cap and signs admin in once; NewTicketAsync
 * reuses that portal token for each launch ticket. Each launch test reads relayed instructions
 * until a marker, then ends the tunnel and waits for ActiveSessionRegistry to empty, because the
 * host is shared by the class and later tests assert on the registry's count.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using BelteRia.Domain.Authorization;
using BelteRia.Domain.Resources;
using BelteRia.Domain.Transfers;
using BelteRia.Licensing.State;
using BelteRia.Service.Licensing;
using BelteRia.Service.Sessions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BelteRia.Tests.Service;

/// <summary>The jobs of the session launch, file transfer, log-off and the licensing loop, through Program.</summary>
[Collection("service")]
public sealed class SessionJobTests(SessionJobTests.Host host) : IClassFixture<SessionJobTests.Host>
{
    private const string AdminSid = "S-1-5-21-3245948582-1510619197-3615040772-1001";
    private const string AliceSid = "S-1-5-21-3245948582-1510619197-3615040772-1002";

    private ServiceFactory Factory => host.Factory;

    /// <summary>
    /// Resolved from the service's own provider, so the test reads the registry that the launch and
    /// close paths change.
    /// </summary>
    private ActiveSessionRegistry Registry => Factory.Services.GetRequiredService<ActiveSessionRegistry>();

    [Fact]
    public async Task A_launch_relays_the_engine_answers_a_resize_and_ends_on_close()
    {
        // The transfer token is not needed here; only the ticket of admin's portal session opens
        // the tunnel.
        var (ticket, _) = await host.NewTicketAsync();
        using var socket = await host.LaunchAsync(ticket, host.Desktop);

        // Guacamole instructions are length-prefixed elements, "length.value", joined by commas
        // and ended by ';', so "4.sync," marks the first sync instruction behind the opening ones.
        var opening = await ReadUntilAsync(socket, "4.sync,");

        // The first instruction has an empty opcode and one 37-character argument, a '$' followed
        // by a 36-character GUID-shaped id.
        Assert.Matches(@"^0\.,37\.\$[0-9a-f-]{36};", opening);
        // The display size is layer 0 at 1024 by 768, the width and height LaunchAsync puts in the
        // query.
        Assert.Contains("4.size,1.0,4.1024,3.768;4.rect,", opening);
        Assert.Equal(AdminSid, Assert.Single(Registry.List()).AccountSid);   // the service door
        // A client resize carries only width and height; the service is expected to answer with a
        // size for layer 0, here 1280 by 720.
        await socket.SendAsync(Encoding.UTF8.GetBytes("4.size,4.1280,3.720;"), WebSocketMessageType.Text, true, default);
        await ReadUntilAsync(socket, "4.size,1.0,4.1280,3.720;");
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);   // answered, as a browser expects

        // Closed, and not CloseSent, shows the service answered the close handshake.
        Assert.Equal(WebSocketState.Closed, socket.State);
        // The session leaves the registry after the relay winds down, so the count is polled
        // rather than asserted at once.
        await ServiceFactory.Eventually(() => Registry.List().Count == 0);
    }

    [Theory]
    [InlineData("alice", "granted", false, "797")]     // no licence, and not a local administrator
    [InlineData("admin", "granted", true, "769")]
    [InlineData("admin", "unknown", false, "768")]
    [InlineData("admin", "ungranted", false, "771")]
    public async Task A_refused_launch_closes_with_its_status(string user, string resource, bool usedTicket, string status)
    {
        // Admin reuses the fixture's portal session; the other account signs in for a ticket of
        // its own.
        var ticket = user == "admin" ? (await host.NewTicketAsync()).Ticket : (await host.SignInAsync(user, "Alice-Pass1")).Ticket;
        if (usedTicket)
        {
            // The first launch, to a random resource id, is read until the service closes it, so
            // the second launch presents a ticket already presented once.
            using var first = await host.LaunchAsync(ticket, Guid.NewGuid());
            await ClosedWithAsync(first);
        }

        using var socket = await host.LaunchAsync(ticket, resource switch
        {
            "granted" => host.Desktop,
            "ungranted" => host.Ungranted,
            _ => Guid.NewGuid(),
        });

        // The status is the close description that ClosedWithAsync returns, compared as text.
        Assert.Equal(status, await ClosedWithAsync(socket));
        // No refused launch may leave a session registered.
        Assert.Empty(Registry.List());
    }

    [Fact]
    public async Task Files_move_with_the_session_transfer_token_within_the_rules()
    {
        var (ticket, transfer) = await host.NewTicketAsync();
        using var socket = await host.LaunchAsync(ticket, host.Desktop);
        await ReadUntilAsync(socket, "4.sync,");
        using var client = Factory.CreateClient();
        // Authorizes with the transfer token from the same ticket response, not with the portal
        // token.
        client.DefaultRequestHeaders.Authorization = new("Qualavo", transfer);

        // The name header is percent-encoded; the listing shows it decoded, "note one.txt", and
        // 1024 bytes is exactly the cap set in Host.
        Assert.Equal(HttpStatusCode.OK, (await UploadAsync(client, "note%20one.txt", new byte[1024])).StatusCode);
        var listed = await client.GetFromJsonAsync<JsonElement>("api/session/files");
        Assert.Equal("note one.txt", Assert.Single(listed.GetProperty("files").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal(1024, (await client.GetByteArrayAsync("api/session/files/note%20one.txt")).Length);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("api/session/files/note%20one.txt")).StatusCode);
        // After the delete the same name is gone, so the delete removed the file rather than only
        // answering 204.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/session/files/note%20one.txt")).StatusCode);

        // "%2F" decodes to '/', making the name reach outside the transfer folder by a parent
        // segment.
        await AssertRefusedAsync(await UploadAsync(client, "..%2Fescape.txt", [1]), HttpStatusCode.BadRequest, "unusable-name");
        // One byte over the 1024-byte cap is refused with 409 and its error code.
        await AssertRefusedAsync(await UploadAsync(client, "big.bin", new byte[1025]), HttpStatusCode.Conflict, "file-too-large");

        // Closing only the output half lets the service end the tunnel from its side.
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        await ServiceFactory.Eventually(() => Registry.List().Count == 0);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/session/files")).StatusCode);   // revoked with its session
    }

    [Theory]
    [InlineData("api/session/logoff", true)]
    [InlineData("api/auth/logout", true)]
    [InlineData("api/auth/logout?keepWindowsSession=true", false)]
    public async Task Logging_off_ends_the_windows_session_and_its_tunnel(string route, bool ends)
    {
        // The service keeps one "*.session" file per interactive Windows session under the data
        // directory, and the test counts these files.
        var records = Path.Combine(Factory.DataDirectory, "engine-home", "interactive-sessions");
        string[] Records() => Directory.Exists(records) ? Directory.GetFiles(records, "*.session") : [];
        // Waits for files left by earlier launches of the shared host, so the counts below belong
        // to this test only.
        await ServiceFactory.Eventually(() => Records().Length == 0);
        // A fresh sign-in gives a portal token of its own, so logging it out does not touch the
        // fixture's admin session.
        var signedIn = await host.SignInAsync("admin", "Admin-Pass1");
        using var socket = await host.LaunchAsync(signedIn.Ticket, host.Desktop);
        await ReadUntilAsync(socket, "4.sync,");
        Assert.Single(Records());

        using var client = Factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new("Qualavo", signedIn.PortalToken);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync(route, null)).StatusCode);

        if (ends)
        {
            // Checked without polling: by the time the 204 arrives the record must already be
            // gone.
            Assert.Empty(Records());
            // The tunnel is then closed by the service with status "0".
            Assert.Equal("0", await ClosedWithAsync(socket));
        }
        else
        {
            Assert.Single(Records());
            // The Windows session and its tunnel survive: a resize to 800 by 600 is still relayed
            // and answered.
            await socket.SendAsync(Encoding.UTF8.GetBytes("4.size,3.800,3.600;"), WebSocketMessageType.Text, true, default);
            await ReadUntilAsync(socket, "4.size,1.0,3.800,3.600;");
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        }

        await ServiceFactory.Eventually(() => Registry.List().Count == 0);
    }

    [Fact]
    public async Task The_licensing_loop_runs_at_start_and_nothing_passes_the_check()
    {
        // Passes once the licensing loop has logged a warning, which shows it ran at start.
        await ServiceFactory.Eventually(() => Factory.Logs.Lines.Any(
            line => line.Category == typeof(LicensingLoop).FullName && line.Level == LogLevel.Warning));

        var status = await Factory.Services.GetRequiredService<ILicenseStatusSource>().GetStatusAsync();

        // With no activation the service admits no new session by licence; the launches above pass
        // only through the service door.
        Assert.Equal(LicenseState.NotActivated, status.State);
        Assert.False(status.AdmitsNewSessions);
    }

    private static Task<HttpResponseMessage> UploadAsync(HttpClient client, string name, byte[] body)
    {
        var content = new ByteArrayContent(body);
        // The file name travels in this header, and the body is the raw file bytes.
        content.Headers.Add("X-Qualavo-File-Name", name);
        return client.PostAsync("api/session/files", content);
    }

    private static async Task AssertRefusedAsync(HttpResponseMessage response, HttpStatusCode status, string error)
    {
        Assert.Equal(status, response.StatusCode);
        // Refusals carry a JSON body whose "error" string names the rule broken.
        Assert.Equal(error, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    /// <summary>The text relayed until <paramref name="expected"/> has arrived.</summary>
    private static async Task<string> ReadUntilAsync(WebSocket socket, string expected)
    {
        // Thirty seconds bound each wait, so a tunnel that never sends the marker fails the test
        // instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var text = new StringBuilder();
        var buffer = new byte[16 * 1024];
        // The whole accumulated text is searched each round, so a marker split across two frames
        // or sent behind other instructions is still found.
        while (!text.ToString().Contains(expected, StringComparison.Ordinal))
        {
            var received = await socket.ReceiveAsync(buffer, timeout.Token);
            // A close before the marker fails the test rather than looping on a closed socket.
            Assert.NotEqual(WebSocketMessageType.Close, received.MessageType);
            text.Append(Encoding.UTF8.GetString(buffer, 0, received.Count));
        }

        return text.ToString();
    }

    /// <summary>The Guacamole status the service closed the tunnel with; the close is answered, as a browser does.</summary>
    private static async Task<string?> ClosedWithAsync(WebSocket socket)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var buffer = new byte[16 * 1024];
        // Discards every frame until the service's close frame arrives.
        while ((await socket.ReceiveAsync(buffer, timeout.Token)).MessageType != WebSocketMessageType.Close)
        {
        }

        // Answers the close so the handshake completes, then reads the description the service
        // sent with its close.
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
        return socket.CloseStatusDescription;
    }

    /// <summary>One service for the class: a Desktop granted to admin and alice, one granted to nobody, transfer on.</summary>
    public sealed class Host : IAsyncLifetime
    {
        /// <summary>
        /// Set once in InitializeAsync and reused by every NewTicketAsync call.
        /// </summary>
        private string adminPortalToken = "";

        /// <summary>
        /// A 1024-byte cap makes a 1024-byte upload the largest accepted and a 1025-byte one the
        /// smallest refused.
        /// </summary>
        public ServiceFactory Factory { get; } = new() { Settings = { ["BelteRia:Transfer:MaxFileBytes"] = "1024" } };

        public Guid Desktop { get; } = Guid.NewGuid();

        public Guid Ungranted { get; } = Guid.NewGuid();

        public async Task InitializeAsync()
        {
            var resources = Factory.Services.GetRequiredService<IPublishedResourceStore>();
            // Both resources are enabled desktops; they differ only in their grants below.
            foreach (var (id, name) in new[] { (Desktop, "Desktop"), (Ungranted, "Other") })
            {
                await resources.SaveAsync(new PublishedResource
                {
                    Id = id, Name = name, Kind = ResourceKind.Desktop, IsEnabled = true, CreatedAtUtc = DateTimeOffset.UtcNow,
                });
            }

            // Only Desktop gets grants, one per account, so Ungranted is published but granted to
            // nobody.
            foreach (var (sid, name) in new[] { (AdminSid, "admin"), (AliceSid, "alice") })
            {
                await resources.GrantAsync(new ResourceGrant
                {
                    ResourceId = Desktop, PrincipalSid = sid, PrincipalDisplayName = name, CreatedAtUtc = DateTimeOffset.UtcNow,
                });
            }

            // Transfer is off unless these settings enable it, and the transfer test relies on it.
            await Factory.Services.GetRequiredService<ITransferSettingsStore>().SaveAsync(new TransferSettings { Enabled = true });
            adminPortalToken = (await SignInAsync("admin", "Admin-Pass1")).PortalToken;
        }

        public Task DisposeAsync()
        {
            Factory.Dispose();
            return Task.CompletedTask;
        }

        public async Task<(string PortalToken, string Ticket)> SignInAsync(string user, string password)
        {
            using var client = Factory.CreateClient();
            var response = await client.PostAsJsonAsync("api/auth/login", new { userName = user, password });
            // Any status other than success throws here, so a failed sign-in fails the test at
            // once.
            var body = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
            return (body.GetProperty("portalToken").GetString()!, body.GetProperty("ticket").GetString()!);
        }

        /// <summary>A fresh ticket of admin's portal session, with its transfer token.</summary>
        public async Task<(string Ticket, string Transfer)> NewTicketAsync()
        {
            using var client = Factory.CreateClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Qualavo", adminPortalToken);
            // The POST has no body; the ticket comes from the portal token in the header.
            var response = await client.PostAsync("api/auth/ticket", null);
            var body = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
            return (body.GetProperty("ticket").GetString()!, body.GetProperty("transferToken").GetString()!);
        }

        public async Task<WebSocket> LaunchAsync(string ticket, Guid resource)
        {
            var client = Factory.Server.CreateWebSocketClient();
            // The service speaks to the tunnel with the "guacamole" subprotocol.
            client.SubProtocols.Add("guacamole");
            // The ticket is escaped as it may contain query characters; the fixed 1024 by 768
            // display is the size the launch test expects back.
            var query = $"ticket={Uri.EscapeDataString(ticket)}&resource={resource}&width=1024&height=768&dpi=96&timezone=Europe/Lisbon&image=image/png";
            // The test server's base address is http, so the scheme is switched to ws for the
            // WebSocket route.
            return await client.ConnectAsync(new UriBuilder(Factory.Server.BaseAddress) { Scheme = "ws", Path = "ws/session", Query = query }.Uri, default);
        }
    }
}
