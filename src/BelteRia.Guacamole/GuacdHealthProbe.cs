/*
 * Probes a guacd endpoint in two ways: CheckAsync opens a TCP connection under the endpoint's
 * connect timeout, then sends a select for the protocol under a separate handshake timeout and
 * classifies the first instruction read back, while CheckReachableAsync stops once the connect
 * completes. Both build a GuacdHealth through a local function that stamps the shared stopwatch's
 * elapsed time and the injected TimeProvider's current time. Timeouts, socket and I/O failures and
 * protocol errors become result states rather than exceptions. Cancellation of the caller's own
 * token is rethrown.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace BelteRia.Guacamole;

/// <summary>
/// Checks that <c>guacd</c> actually offers the requested protocol, not merely that its port accepts connections.
///
/// The probe sends a standalone <c>select</c> for the protocol. An <c>args</c> reply means the protocol plugin is
/// loaded and will accept a connection; an <c>error</c> reply or a closed connection means it is not.
/// </summary>
public sealed class GuacdHealthProbe
{
    private readonly TimeProvider timeProvider;
    private readonly ProvokedHandshakeFailures provoked;

    public GuacdHealthProbe(TimeProvider? timeProvider = null, ProvokedHandshakeFailures? provoked = null)
    {
        this.timeProvider = timeProvider ?? TimeProvider.System;
        // The default ProvokedHandshakeFailures is built on the same clock used for result
        // timestamps, so one test TimeProvider drives both.
        this.provoked = provoked ?? new ProvokedHandshakeFailures(this.timeProvider);
    }

    public async Task<GuacdHealth> CheckAsync(
        GuacdEndpoint endpoint,
        string protocol = "rdp",
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(protocol);

        var stopwatch = Stopwatch.StartNew();

        using var client = new TcpClient();

        try
        {
            // This token source covers the connect alone and is disposed before the handshake
            // starts, so the connect timeout cannot cancel the handshake; linking lets either the
            // caller or the timeout cancel the connect.
            using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                connectCts.CancelAfter(endpoint.ConnectTimeout);
                await client.ConnectAsync(endpoint.Host, endpoint.Port, connectCts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The exception filter separates a connect timeout from caller cancellation: a timeout
            // becomes Unreachable, while caller cancellation fails the filter and propagates.
            return Finish(GuacdHealthState.Unreachable,
                $"No response within {endpoint.ConnectTimeout.TotalSeconds:0.#}s while connecting.");
        }
        catch (SocketException exception)
        {
            return Finish(GuacdHealthState.Unreachable, exception.Message);
        }

        try
        {
            using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The handshake timeout is counted from here, after the connect, and covers write,
            // flush and read together.
            handshakeCts.CancelAfter(endpoint.HandshakeTimeout);

            var stream = client.GetStream();

            // A standalone select carrying only the protocol name, for example select("rdp"); no
            // connection follows, and the socket is disposed once a result is returned.
            var request = new GuacamoleInstruction("select", new[] { protocol }).Encode();
            await stream.WriteAsync(Encoding.UTF8.GetBytes(request), handshakeCts.Token).ConfigureAwait(false);
            await stream.FlushAsync(handshakeCts.Token).ConfigureAwait(false);
            // Expect is reached only after the select has been written and flushed, so connect and
            // write failures never reach it.
            provoked.Expect();

            var reader = new GuacamoleInstructionReader(stream, 8192, 1048576);
            var response = await reader.ReadAsync(handshakeCts.Token).ConfigureAwait(false);

            if (response is null)
            {
                return Finish(GuacdHealthState.ProtocolUnsupported,
                    "The engine closed the connection without answering the select for \"" + protocol + "\". " +
                    "The protocol plugin is most likely not loaded.");
            }

            if (response.Opcode == "error")
            {
                return Finish(GuacdHealthState.ProtocolUnsupported, Describe(response));
            }

            if (response.Opcode != "args")
            {
                return Finish(GuacdHealthState.ProtocolError,
                    "Expected \"args\", got \"" + response.Opcode + "\".");
            }

            var arguments = response.Arguments;
            // A leading VERSION_ argument is the protocol version, not a parameter: for
            // args("VERSION_1_5_0","hostname","port") the version is that string and parameters is
            // 2. Without the prefix, every argument counts as a parameter.
            var version = arguments.Count > 0 && arguments[0].StartsWith("VERSION_", StringComparison.Ordinal)
                ? arguments[0]
                : null;
            var parameters = version is null ? arguments.Count : arguments.Count - 1;

            // An args reply holding only a version, or nothing at all, leaves zero parameters and
            // counts as a protocol error, with the version still reported.
            if (parameters <= 0)
            {
                return Finish(GuacdHealthState.ProtocolError,
                    "The engine answered \"args\" without any parameter.", version);
            }

            return Finish(GuacdHealthState.Healthy, detail: null, version, parameters);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the handshake timeout reaches this branch, because caller cancellation fails
            // the filter and propagates.
            return Finish(GuacdHealthState.TimedOut,
                $"The engine did not complete the handshake within {endpoint.HandshakeTimeout.TotalSeconds:0.#}s.");
        }
        catch (GuacamoleProtocolException exception)
        {
            return Finish(GuacdHealthState.ProtocolError, exception.Message);
        }
        catch (IOException exception)
        {
            // An IOException from the stream after a successful connect is reported as
            // Unreachable, not as a protocol error.
            return Finish(GuacdHealthState.Unreachable, exception.Message);
        }

        // Every outcome shares one stopwatch, so Elapsed covers connect plus handshake, and
        // CheckedAtUtc is read as the result is built, when the probe completes.
        GuacdHealth Finish(
            GuacdHealthState state,
            string? detail,
            string? version = null,
            int? parameters = null) =>
            new()
            {
                State = state,
                Endpoint = endpoint.ToString(),
                Elapsed = stopwatch.Elapsed,
                CheckedAtUtc = timeProvider.GetUtcNow(),
                Detail = detail,
                ProtocolVersion = version,
                ParameterCount = parameters,
            };
    }

    /// <summary>
    /// Reachability only. Does not prove the protocol plugin is loaded -- use <see cref="CheckAsync"/> for that.
    /// </summary>
    public async Task<GuacdHealth> CheckReachableAsync(
        GuacdEndpoint endpoint,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(endpoint);

        var stopwatch = Stopwatch.StartNew();
        using var client = new TcpClient();

        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            connectCts.CancelAfter(endpoint.ConnectTimeout);
            await client.ConnectAsync(endpoint.Host, endpoint.Port, connectCts.Token).ConfigureAwait(false);

            // A completed TCP connect alone yields Healthy; no bytes are sent, so ProtocolVersion
            // and ParameterCount stay unset.
            return Reachable(GuacdHealthState.Healthy, detail: null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Reachable(GuacdHealthState.Unreachable,
                $"No response within {endpoint.ConnectTimeout.TotalSeconds:0.#}s while connecting.");
        }
        catch (SocketException exception)
        {
            return Reachable(GuacdHealthState.Unreachable, exception.Message);
        }

        GuacdHealth Reachable(GuacdHealthState state, string? detail) =>
            new()
            {
                State = state,
                Endpoint = endpoint.ToString(),
                Elapsed = stopwatch.Elapsed,
                CheckedAtUtc = timeProvider.GetUtcNow(),
                Detail = detail,
            };
    }

    /// <summary>
    /// Builds the detail text for an error reply: a missing message becomes "(no message)" and a
    /// missing code becomes "?", so error("busy") yields "The engine refused: busy (code ?).".
    /// </summary>
    private static string Describe(GuacamoleInstruction error)
    {
        // "error" carries a human-readable message and a status code.
        var message = error.Arguments.Count > 0 ? error.Arguments[0] : "(no message)";
        var code = error.Arguments.Count > 1 ? error.Arguments[1] : "?";

        return $"The engine refused: {message} (code {code}).";
    }
}
