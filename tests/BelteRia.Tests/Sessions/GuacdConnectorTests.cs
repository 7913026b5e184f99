/*
 * Runs GuacdConnector.ConnectAsync against Engine, a one-connection fake guacd on a loopback port,
 * and checks the handshake in both directions. The fake records every instruction up to connect,
 * answering select with the case's args and connect with its ready text. The success theory checks
 * the display instructions, version-dependent timezone and name, and the connect values in args
 * order; the refusal theory expects each bad answer, hang-up or silence to end as a
 * GuacamoleProtocolException.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Sessions;
using BelteRia.Guacamole;

namespace BelteRia.Tests.Sessions;

public sealed class GuacdConnectorTests
{
    /// <summary>
    /// The password holds ';', a non-ASCII letter and a character outside the Basic Multilingual
    /// Plane, and must come back intact as a single connect value.
    /// </summary>
    private const string Password = "pä;ss😀";

    /// <summary>
    /// The "password" entry differs from the credential's password, so the connect values show
    /// which source is sent.
    /// </summary>
    private static readonly Dictionary<string, string> Parameters = new()
    {
        ["hostname"] = "127.0.0.1",
        ["username"] = "ana",
        ["password"] = "never sent",
    };

    // The offered version decides what is sent: timezone from 1.1.0, name from 1.3.0, and the
    // lower of guacd's version and 1.5.0 goes back in connect.
    [Theory]
    [InlineData("13.VERSION_1_5_0,", "VERSION_1_5_0", true, true)]
    [InlineData("13.VERSION_9_0_0,", "VERSION_1_5_0", true, true)]
    [InlineData("13.VERSION_1_1_0,", "VERSION_1_1_0", true, false)]
    [InlineData("", null, false, false)]
    public async Task HandshakeSendsTheDisplayAndConnectValuesInArgsOrder(
        string offered, string? answered, bool timezone, bool name)
    {
        // When offered, the version comes first in args, then the parameter names; "absent" has no
        // value in Parameters.
        var args = $"4.args,{offered}8.hostname,8.password,6.absent,8.username;";
        // Ready carries the connection id, and a sync follows in the same write.
        await using var engine = Engine.Start(args, "5.ready,5.$abcd;4.sync,1.7;");

        await using var session = await Connect(engine.Endpoint);

        var received = await engine.Received;
        // Size carries the display's 1024 by 768 at 120 dpi, and video carries its single
        // mimetype.
        var expected = new List<string> { "select(rdp)", "size(1024, 768, 120)", "audio", "video(video/webm)", "image(image/png, image/jpeg)" };
        if (timezone) expected.Add("timezone(Europe/Lisbon)");
        if (name) expected.Add("name(HOST\\ana)");
        // Every received instruction but the last must match, in this order.
        Assert.Equal(expected, received.SkipLast(1).Select(static instruction => instruction.ToString()));
        var connect = received[^1];
        Assert.Equal("connect", connect.Opcode);
        // Hostname and username from Parameters, the password from the credential, and "" for the
        // name with no value.
        string[] values = ["127.0.0.1", Password, "", "ana"];
        Assert.Equal(answered is null ? values : [answered, .. values], connect.Arguments);
        Assert.Equal("$abcd", session.ConnectionId);

        // What guacd sent right behind ready is left for the relay.
        var buffer = new byte[32];
        // The bytes that came behind ready in the same write must still be readable from the
        // session's stream.
        var read = await session.Stream.ReadAsync(buffer);
        Assert.Equal("4.sync,1.7;", Encoding.UTF8.GetString(buffer, 0, read));
    }

    [Theory]
    [InlineData("5.error,11.No protocol,3.768;", null)]
    [InlineData("5.ready,1.x;", null)]
    [InlineData("4.args,8.hostname;", "5.error,7.Aborted,3.519;")]
    [InlineData("4.args,8.hostname;", "4.sync,1.0;")]
    [InlineData("4.args,8.hostname;", "5.ready;")]
    [InlineData("4.args,8.hostname;", "")]     // hangs up instead of ready
    [InlineData(null, null)]                   // stays silent past the handshake timeout
    public async Task RefusalsAndSilenceBecomeProtocolExceptions(string? args, string? ready)
    {
        // Covers an error or ready in answer to select, and an error, sync, id-less ready, hang-up
        // or silence in answer to connect.
        await using var engine = Engine.Start(args, ready);

        await Assert.ThrowsAsync<GuacamoleProtocolException>(() => Connect(engine.Endpoint));
    }

    private static Task<GuacdSession> Connect(GuacdEndpoint endpoint)
    {
        var credential = new RetainedCredential(
            new WindowsAccount { Sid = "S-1-5-21-1-2-3-1001", DomainName = "HOST", SamAccountName = "ana" },
            Password);
        var display = new ClientDisplay
        {
            Width = 1024,
            Height = 768,
            Dpi = 120,
            Timezone = "Europe/Lisbon",
            VideoMimetypes = ["video/webm"],
        };
        return new GuacdConnector().ConnectAsync(endpoint, "rdp", Parameters, credential, display);
    }

    /// <summary>
    /// A one-connection guacd: answers select with <c>args</c>, records what follows up to
    /// connect, then answers with <c>ready</c>; a null answer means silence until the client leaves.
    /// </summary>
    private sealed class Engine : IAsyncDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free loopback port.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);

        private Engine(string? args, string? ready)
        {
            listener.Start();
            Endpoint = new GuacdEndpoint
            {
                Host = "127.0.0.1",
                Port = ((IPEndPoint)listener.LocalEndpoint).Port,
                // Short only where the timeout is what is tested.
                HandshakeTimeout = TimeSpan.FromMilliseconds(args is null ? 300 : 5000),
            };
            // Serving starts in the constructor, so the listener is already accepting when the
            // connector dials.
            Received = ServeAsync(args, ready);
        }

        public GuacdEndpoint Endpoint { get; }

        public Task<List<GuacamoleInstruction>> Received { get; }

        public static Engine Start(string? args, string? ready) => new(args, ready);

        private async Task<List<GuacamoleInstruction>> ServeAsync(string? args, string? ready)
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var reader = new GuacamoleInstructionReader(stream, 8192, 1048576);
            var received = new List<GuacamoleInstruction>();
            while (await reader.ReadAsync() is { } instruction)
            {
                received.Add(instruction);
                // Only select and connect get an answer; any other opcode gets an empty write.
                var answer = instruction.Opcode switch
                {
                    "select" => args,
                    "connect" => ready,
                    _ => "",
                };
                // A null answer writes nothing and keeps reading, so the fake stays silent until
                // the client leaves.
                if (answer is null)
                {
                    continue;
                }
                await stream.WriteAsync(Encoding.UTF8.GetBytes(answer));
                // Serving ends after answering connect or after sending an error.
                if (instruction.Opcode == "connect" || answer.StartsWith("5.error", StringComparison.Ordinal))
                {
                    // Holds the connection until the client has read what it needs.
                    await Task.Delay(200);
                    break;
                }
            }
            return received;
        }

        public async ValueTask DisposeAsync()
        {
            // Stopping the listener first lets a serve task still waiting in accept end.
            listener.Stop();
            try
            {
                // Awaiting the served task raises anything it threw.
                await Received;
            }
            catch (Exception exception) when (exception is IOException or SocketException or GuacamoleProtocolException)
            {
                // The client left mid-instruction.
            }
            listener.Dispose();
        }
    }
}
