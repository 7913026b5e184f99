using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;

namespace BelteRia.Contracts.Admin;

/// <summary>
/// Frames admin messages on a stream: a 4-byte little-endian length, then that many bytes of UTF-8 JSON,
/// at most <see cref="AdminChannel.MaxMessageBytes"/>. Console and service share these options.
/// </summary>
public static class AdminMessageChannel
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Writes one message as <typeparamref name="T"/>, so a base type carries its <c>$type</c> discriminator.
    /// On Windows a pipe server waits until the client has read it, since a disconnect drops unread bytes.
    /// </summary>
    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellationToken = default)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(message, Options);
        if (payload.Length > AdminChannel.MaxMessageBytes)
        {
            throw new AdminChannelException(
                $"The message is {payload.Length} bytes, over the {AdminChannel.MaxMessageBytes}-byte limit of the admin channel.");
        }

        byte[] header = new byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

        if (stream is NamedPipeServerStream pipe && OperatingSystem.IsWindows())
        {
            pipe.WaitForPipeDrain();
        }
    }

    /// <summary>
    /// Reads one message; null when the stream ends before its first byte or the message is JSON <c>null</c>.
    /// </summary>
    /// <exception cref="AdminChannelException">The frame is cut short, its length is out of bounds, or its JSON
    /// or type discriminator is not understood.</exception>
    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken cancellationToken = default)
        where T : class
    {
        byte[] header = new byte[sizeof(int)];
        int read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken)
            .ConfigureAwait(false);
        if (read == 0)
        {
            return null;
        }

        if (read < header.Length)
        {
            throw new AdminChannelException("The admin channel closed inside a message's length prefix.");
        }

        // Checked before allocating, so a hostile length cannot reserve memory.
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > AdminChannel.MaxMessageBytes)
        {
            throw new AdminChannelException(
                $"A message length of {length} bytes is outside the admin channel's 1 to {AdminChannel.MaxMessageBytes} bytes.");
        }

        byte[] payload = new byte[length];
        if (await stream.ReadAtLeastAsync(payload, length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) < length)
        {
            throw new AdminChannelException($"The admin channel closed before the {length}-byte message was complete.");
        }

        try
        {
            return JsonSerializer.Deserialize<T>(payload, Options);
        }
        catch (Exception reason) when (reason is JsonException or NotSupportedException)
        {
            // An unknown discriminator or bad JSON is a JsonException; a missing discriminator a NotSupportedException.
            throw new AdminChannelException($"The admin message is not a valid {typeof(T).Name}: {reason.Message}", reason);
        }
    }
}
