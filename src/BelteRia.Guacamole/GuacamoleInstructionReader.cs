using System.Buffers;
using System.Text;

namespace BelteRia.Guacamole;

/// <summary>
/// Reads whole Guacamole instructions from a stream, finding each end by its length prefixes
/// rather than by splitting on ';', which may also occur inside an element.
/// </summary>
public sealed class GuacamoleInstructionReader
{
    private readonly Stream stream;
    private readonly int maxInstructionBytes;
    private byte[] buffer;
    private int start;
    private int end;

    /// <param name="bufferSize">The initial buffer; it grows as far as <paramref name="maxInstructionBytes"/>.</param>
    /// <param name="maxInstructionBytes">The largest instruction accepted, in bytes with its ';'.</param>
    public GuacamoleInstructionReader(Stream stream, int bufferSize, int maxInstructionBytes)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bufferSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxInstructionBytes);
        this.stream = stream;
        this.maxInstructionBytes = maxInstructionBytes;
        buffer = new byte[Math.Min(bufferSize, maxInstructionBytes)];
    }

    /// <summary>
    /// Returns the next instruction, or null when the stream ends cleanly between instructions.
    /// Throws <see cref="GuacamoleProtocolException"/> on malformed or oversized input and when
    /// the stream ends inside an instruction.
    /// </summary>
    public async Task<GuacamoleInstruction?> ReadAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            var length = Measure(buffer.AsSpan(start, end - start));
            if (length > 0)
            {
                // The ';' is left out, as Parse expects; Measure has already checked the UTF-8.
                var body = Encoding.UTF8.GetString(buffer, start, length - 1);
                start += length;
                return GuacamoleInstruction.Parse(body);
            }

            MakeRoom();
            var read = await stream.ReadAsync(buffer.AsMemory(end), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return end == start
                    ? null
                    : throw new GuacamoleProtocolException("The stream ended inside an instruction.");
            }
            end += read;
        }
    }

    private void MakeRoom()
    {
        if (end < buffer.Length)
        {
            return;
        }
        if (start > 0)
        {
            // The pending partial instruction moves to the front.
            Buffer.BlockCopy(buffer, start, buffer, 0, end - start);
            end -= start;
            start = 0;
            return;
        }
        if (buffer.Length >= maxInstructionBytes)
        {
            throw new GuacamoleProtocolException($"Instruction exceeds {maxInstructionBytes} bytes.");
        }
        Array.Resize(ref buffer, (int)Math.Min((long)buffer.Length * 2, maxInstructionBytes));
    }

    // Returns the byte length of the first whole instruction in data, with its ';', or 0 while
    // it is still incomplete.
    private int Measure(ReadOnlySpan<byte> data)
    {
        var position = 0;
        while (true)
        {
            var codePoints = 0L;
            var digits = 0;
            while (position < data.Length && data[position] != (byte)'.')
            {
                var digit = data[position] - (byte)'0';
                if (digit is < 0 or > 9)
                {
                    throw new GuacamoleProtocolException("Element length holds a character other than a digit.");
                }
                codePoints = codePoints * 10 + digit;
                // Every code point takes at least one byte, so a longer element can never fit.
                if (codePoints > maxInstructionBytes)
                {
                    throw new GuacamoleProtocolException($"Instruction exceeds {maxInstructionBytes} bytes.");
                }
                digits++;
                position++;
            }
            if (position >= data.Length)
            {
                return 0;
            }
            if (digits == 0)
            {
                throw new GuacamoleProtocolException("Element has no length.");
            }
            position++;

            // Lengths count code points, which in UTF-8 are whole scalars of one to four bytes.
            for (var taken = 0L; taken < codePoints; taken++)
            {
                var status = System.Text.Rune.DecodeFromUtf8(data[position..], out _, out var consumed);
                if (status == OperationStatus.NeedMoreData)
                {
                    return 0;
                }
                if (status != OperationStatus.Done)
                {
                    throw new GuacamoleProtocolException("Element is not valid UTF-8.");
                }
                position += consumed;
            }

            if (position >= data.Length)
            {
                return 0;
            }
            switch (data[position++])
            {
                case (byte)';':
                    return position;
                case (byte)',':
                    break;
                default:
                    throw new GuacamoleProtocolException("Element is followed by neither ',' nor ';'.");
            }
        }
    }
}
