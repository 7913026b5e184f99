using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using BelteRia.Domain.Sessions;

namespace BelteRia.Guacamole;

/// <summary>
/// Opens a guacd connection and completes its handshake: <c>select</c>, <c>args</c>, the
/// client's display (<c>size</c>, <c>audio</c>, <c>video</c>, <c>image</c>, <c>timezone</c>,
/// <c>name</c>), then <c>connect</c> with a value for each name <c>args</c> listed, in that
/// order, and <c>ready</c>.
/// </summary>
/// <remarks>
/// Only <see cref="GuacamoleProtocolException"/>, <see cref="IOException"/> and
/// <see cref="SocketException"/> report a failed connection; a timeout is a
/// <see cref="GuacamoleProtocolException"/>. Cancelling the caller's token still cancels.
/// </remarks>
public sealed class GuacdConnector
{
    /// <summary>The newest protocol this side speaks; guacd gets the lower of its own and this.</summary>
    private static readonly Version Latest = new(1, 5, 0);

    /// <summary><c>timezone</c> is understood from 1.1.0, <c>name</c> from 1.3.0.</summary>
    private static readonly Version TimezoneSince = new(1, 1, 0);
    private static readonly Version NameSince = new(1, 3, 0);

    private const string VersionPrefix = "VERSION_";
    private const string PasswordParameter = "password";

    /// <summary>The largest answer to <c>connect</c> read before giving up.</summary>
    private const int MaxReadyBytes = 8192;

    public async Task<GuacdSession> ConnectAsync(
        GuacdEndpoint endpoint,
        string protocol,
        IReadOnlyDictionary<string, string> parameters,
        RetainedCredential credential,
        ClientDisplay display,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(protocol);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentNullException.ThrowIfNull(display);

        var client = new TcpClient();
        try
        {
            // The connect timeout has its own source, so it does not eat into the handshake's.
            using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                connectCts.CancelAfter(endpoint.ConnectTimeout);
                try
                {
                    await client.ConnectAsync(endpoint.Host, endpoint.Port, connectCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new GuacamoleProtocolException(
                        $"No answer from {endpoint} within {endpoint.ConnectTimeout.TotalSeconds:0.#}s while connecting.");
                }
            }

            using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            handshakeCts.CancelAfter(endpoint.HandshakeTimeout);
            try
            {
                var connectionId = await HandshakeAsync(
                        client.GetStream(), protocol, parameters, credential, display, handshakeCts.Token)
                    .ConfigureAwait(false);
                return new GuacdSession(client, connectionId);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new GuacamoleProtocolException(
                    $"{endpoint} did not complete the handshake within {endpoint.HandshakeTimeout.TotalSeconds:0.#}s.");
            }
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private static async Task<string> HandshakeAsync(
        NetworkStream stream,
        string protocol,
        IReadOnlyDictionary<string, string> parameters,
        RetainedCredential credential,
        ClientDisplay display,
        CancellationToken cancellationToken)
    {
        await SendAsync(stream, new GuacamoleInstruction("select", protocol), cancellationToken).ConfigureAwait(false);

        // guacd sends nothing after args until it has connect, so this buffered reader cannot
        // swallow bytes meant for the relay.
        var args = await new GuacamoleInstructionReader(stream, 8192, 1048576)
            .ReadAsync(cancellationToken).ConfigureAwait(false);
        Expect(args, "args");

        var names = args!.Arguments;
        // Without a leading VERSION_ element guacd speaks 1.0.0, which knows neither timezone nor name.
        var offered = names.Count > 0 ? ParseVersion(names[0]) : null;
        var version = offered is null ? new Version(1, 0, 0) : offered < Latest ? offered : Latest;

        await SendAsync(stream, new GuacamoleInstruction("size",
            display.Width.ToString(CultureInfo.InvariantCulture),
            display.Height.ToString(CultureInfo.InvariantCulture),
            display.Dpi.ToString(CultureInfo.InvariantCulture)), cancellationToken).ConfigureAwait(false);
        await SendAsync(stream, new GuacamoleInstruction("audio", [.. display.AudioMimetypes]), cancellationToken).ConfigureAwait(false);
        await SendAsync(stream, new GuacamoleInstruction("video", [.. display.VideoMimetypes]), cancellationToken).ConfigureAwait(false);
        await SendAsync(stream, new GuacamoleInstruction("image", [.. display.ImageMimetypes]), cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(display.Timezone) && version >= TimezoneSince)
        {
            await SendAsync(stream, new GuacamoleInstruction("timezone", display.Timezone), cancellationToken).ConfigureAwait(false);
        }
        if (version >= NameSince)
        {
            await SendAsync(stream, new GuacamoleInstruction("name", credential.Account.DisplayName), cancellationToken).ConfigureAwait(false);
        }

        // One value per name, in args order; null marks where the password goes.
        var values = new string?[names.Count];
        for (var i = 0; i < names.Count; i++)
        {
            values[i] = i == 0 && offered is not null
                ? $"{VersionPrefix}{version.Major}_{version.Minor}_{version.Build}"
                : names[i] == PasswordParameter
                    ? null
                    : parameters.GetValueOrDefault(names[i], string.Empty);
        }

        // The password is lent only while connect is encoded, straight into bytes that are
        // zeroed once written; it never becomes a string.
        var connect = credential.Use(password => EncodeConnect(values, password));
        try
        {
            await stream.WriteAsync(connect, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(connect);
        }

        var ready = await ReadUnbufferedAsync(stream, cancellationToken).ConfigureAwait(false);
        Expect(ready, "ready");
        return ready.Arguments.Count > 0 && ready.Arguments[0].Length > 0
            ? ready.Arguments[0]
            : throw new GuacamoleProtocolException("The engine answered \"ready\" without a connection id.");
    }

    private static async Task SendAsync(NetworkStream stream, GuacamoleInstruction instruction, CancellationToken cancellationToken) =>
        await stream.WriteAsync(Encoding.UTF8.GetBytes(instruction.Encode()), cancellationToken).ConfigureAwait(false);

    /// <summary>Throws unless <paramref name="instruction"/> is the expected opcode; error replies carry guacd's reason.</summary>
    private static void Expect(GuacamoleInstruction? instruction, string opcode)
    {
        if (instruction is null)
        {
            throw new GuacamoleProtocolException($"The engine closed the connection while \"{opcode}\" was awaited.");
        }
        if (instruction.Opcode == "error")
        {
            var message = instruction.Arguments.Count > 0 ? instruction.Arguments[0] : "(no message)";
            var code = instruction.Arguments.Count > 1 ? instruction.Arguments[1] : "?";
            throw new GuacamoleProtocolException($"The engine refused: {message} (code {code}).");
        }
        if (instruction.Opcode != opcode)
        {
            throw new GuacamoleProtocolException($"Expected \"{opcode}\", got \"{instruction.Opcode}\".");
        }
    }

    /// <summary>
    /// Reads the answer to connect one byte at a time, so that whatever guacd sends right after
    /// <c>ready</c> stays in the stream for the relay.
    /// </summary>
    private static async Task<GuacamoleInstruction> ReadUnbufferedAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[MaxReadyBytes];
        var count = 0;
        while (count == 0 || InstructionBoundary.SafeLength(buffer.AsSpan(0, count)) == 0)
        {
            if (count == buffer.Length)
            {
                throw new GuacamoleProtocolException($"The engine's answer to \"connect\" exceeds {MaxReadyBytes} bytes.");
            }
            var read = await stream.ReadAsync(buffer.AsMemory(count, 1), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw new GuacamoleProtocolException("The engine closed the connection while \"ready\" was awaited.");
            }
            count += read;
        }
        return GuacamoleInstruction.Parse(Encoding.UTF8.GetString(buffer, 0, count - 1));
    }

    private static Version? ParseVersion(string element) =>
        element.StartsWith(VersionPrefix, StringComparison.Ordinal)
        && Version.TryParse(element[VersionPrefix.Length..].Replace('_', '.'), out var version)
        && version.Build >= 0
            ? version
            : null;

    /// <summary>Encodes <c>connect</c> with <paramref name="password"/> wherever a value is null.</summary>
    private static byte[] EncodeConnect(string?[] values, ReadOnlySpan<char> password)
    {
        const string opcode = "connect";
        var length = Measure(opcode) + 1;
        foreach (var value in values)
        {
            length += 1 + (value is null ? Measure(password) : Measure(value));
        }

        var bytes = new byte[length];
        var position = Put(bytes, 0, opcode);
        foreach (var value in values)
        {
            bytes[position++] = (byte)',';
            position = value is null ? Put(bytes, position, password) : Put(bytes, position, value);
        }
        bytes[position] = (byte)';';
        return bytes;
    }

    // Each element is its length in code points, '.', then its UTF-8 bytes, as Encode writes it.
    private static int Measure(ReadOnlySpan<char> element) =>
        LengthPrefix(element).Length + 1 + Encoding.UTF8.GetByteCount(element);

    private static int Put(byte[] target, int position, ReadOnlySpan<char> element)
    {
        position += Encoding.ASCII.GetBytes(LengthPrefix(element), target.AsSpan(position));
        target[position++] = (byte)'.';
        return position + Encoding.UTF8.GetBytes(element, target.AsSpan(position));
    }

    private static string LengthPrefix(ReadOnlySpan<char> element) =>
        GuacamoleInstruction.CountCodePoints(element).ToString(CultureInfo.InvariantCulture);
}
