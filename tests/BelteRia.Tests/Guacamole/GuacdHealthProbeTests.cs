/*
 * Runs GuacdHealthProbe against a one-shot loopback listener that acts as the engine: it reads the
 * probe's first instruction, writes a canned reply and, when asked, stays silent until the probe
 * closes. Each case checks the resulting health state and that the probe announced, through
 * ProvokedHandshakeFailures, the failed handshake it causes. A second test stops the listener
 * first to get a port with nothing behind it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BelteRia.Guacamole;

namespace BelteRia.Tests.Guacamole;

public sealed class GuacdHealthProbeTests
{
    private const string ProvokedLine = "guacd[1]: ERROR:\tHandshake failed, \"connect\" instruction was not received.";

    /// <summary>
    /// An args reply naming a version and two parameters is healthy; an error reply or a hang-up
    /// reads as an unsupported protocol; another opcode, or args with a version alone, is a
    /// protocol error; silence past the timeout is TimedOut.
    /// </summary>
    [Theory]
    [InlineData("4.args,13.VERSION_1_5_0,8.hostname,4.port;", false, GuacdHealthState.Healthy)]
    [InlineData("5.error,22.Protocol not supported,3.768;", false, GuacdHealthState.ProtocolUnsupported)]
    [InlineData("5.ready,1.x;", false, GuacdHealthState.ProtocolError)]
    [InlineData("4.args,13.VERSION_1_5_0;", false, GuacdHealthState.ProtocolError)]
    [InlineData("", false, GuacdHealthState.ProtocolUnsupported)] // hangs up without answering
    [InlineData("", true, GuacdHealthState.TimedOut)]             // stays silent past the handshake timeout
    public async Task ClassifiesTheEngineAnswerToSelect(string answer, bool holdOpen, GuacdHealthState expected)
    {
        // Port 0 lets the operating system pick a free port, read back from LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Started before the probe so an accept is already waiting when it connects.
        var engine = AnswerOnceAsync(listener, answer, holdOpen);
        var provoked = new ProvokedHandshakeFailures();

        var health = await new GuacdHealthProbe(provoked: provoked).CheckAsync(
            new GuacdEndpoint
            {
                Host = "127.0.0.1",
                Port = port,
                // Short only where the wait is the point; a busy machine may be slow to answer.
                HandshakeTimeout = holdOpen ? TimeSpan.FromMilliseconds(500) : TimeSpan.FromSeconds(10),
            });

        // The probe's first instruction is always select(rdp), whatever the reply.
        Assert.Equal("select(rdp)", (await engine)?.ToString());
        Assert.Equal(expected, health.State);
        // The probe announced the early close it provokes, so the engine's line is attributed.
        Assert.True(provoked.TryAttribute(ProvokedLine));
        if (expected == GuacdHealthState.Healthy)
        {
            // ParameterCount 2 counts the names after the version, here hostname and port.
            Assert.Equal(("VERSION_1_5_0", 2), (health.ProtocolVersion, health.ParameterCount));
        }
    }

    [Fact]
    public async Task ReportsAClosedPortUnreachable()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener leaves a port nobody listens on, so the connect is refused.
        listener.Stop();

        var health = await new GuacdHealthProbe().CheckAsync(new GuacdEndpoint { Host = "127.0.0.1", Port = port });

        Assert.Equal(GuacdHealthState.Unreachable, health.State);
    }

    private static async Task<GuacamoleInstruction?> AnswerOnceAsync(TcpListener listener, string answer, bool holdOpen)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var select = await new GuacamoleInstructionReader(stream, 64, 1024).ReadAsync();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(answer));
        // Holding the socket open is what makes the probe's own timeout decide the result.
        if (holdOpen)
        {
            // Silent until the probe gives up and closes its end.
            _ = await stream.ReadAsync(new byte[1]);
        }
        return select;
    }
}
