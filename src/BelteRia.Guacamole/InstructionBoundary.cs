/*
 * Scans byte buffers holding Guacamole instructions in their length-prefixed form, where each
 * element is a decimal length, a dot, that many Unicode scalars in UTF-8, and a comma or
 * semicolon. SafeLength and StreamInstructions both walk the buffer through TryReadInstruction,
 * which advances a copy of the position and stops at the first incomplete or malformed
 * instruction, so a partial tail is never consumed. SafeLength reports how many bytes form whole
 * instructions, and StreamInstructions extracts file, ack, blob and end instructions with their
 * byte offsets. FirstOpcode is a separate, lighter parse of just the first element.
 */
using System.Text;

namespace BelteRia.Guacamole;

/// <summary>
/// Finds safe boundaries inside a Guacamole WebSocket range without inserting bytes.
/// </summary>
public static class InstructionBoundary
{
    /// <summary>
    /// Returns the byte length of the leading run of complete instructions. For "4.size,1.0;3.ack"
    /// the first instruction ends after 11 bytes and the unterminated ack stops the scan, so the
    /// result is 11; an empty or wholly partial buffer gives 0.
    /// </summary>
    public static int SafeLength(ReadOnlySpan<byte> buffer)
    {
        var position = 0;
        var safe = 0;

        while (position < buffer.Length)
        {
            // Reading into a copy keeps position at the last good boundary when the read fails.
            var candidate = position;
            if (!TryReadInstruction(buffer, ref candidate, out _))
            {
                break;
            }

            position = candidate;
            safe = position;
        }

        return safe;
    }

    public static IReadOnlyList<GuacamoleStreamInstruction> StreamInstructions(ReadOnlySpan<byte> message)
    {
        // The list is allocated only when a stream instruction is found; other complete
        // instructions are skipped, and an empty collection is returned when none match.
        List<GuacamoleStreamInstruction>? instructions = null;
        var position = 0;

        while (position < message.Length)
        {
            var candidate = position;
            if (!TryReadInstruction(message, ref candidate, out var instruction))
            {
                break;
            }

            position = candidate;
            if (instruction is not null)
            {
                (instructions ??= []).Add(instruction.Value);
            }
        }

        return instructions ?? [];
    }

    /// <summary>
    /// Reads only the length prefix and opcode of the first instruction, so "6.select,3.rdp;" gives
    /// "select". Bytes after the opcode are not examined, so the rest of the message may be
    /// incomplete.
    /// </summary>
    public static string? FirstOpcode(ReadOnlySpan<byte> message)
    {
        var separator = message.IndexOf((byte)'.');
        // A missing dot (IndexOf returns -1) or a dot at index 0 with no length digits gives null.
        if (separator <= 0)
        {
            return null;
        }

        var lengthBytes = message[..separator];
        var declaredLength = 0;
        foreach (var digit in lengthBytes)
        {
            if (digit is < (byte)'0' or > (byte)'9')
            {
                return null;
            }

            declaredLength = (declaredLength * 10) + digit - (byte)'0';
            // The check runs after each digit, so a long prefix is rejected as soon as the total
            // passes 64, before it can grow further.
            if (declaredLength > 64)
            {
                return null;
            }
        }

        var afterLength = message[(separator + 1)..];
        // A zero-length opcode counts only when its terminator is already present.
        if (declaredLength == 0)
        {
            return afterLength.Length >= 1 && (afterLength[0] == (byte)',' || afterLength[0] == (byte)';')
                ? string.Empty
                : null;
        }

        if (afterLength.Length < declaredLength)
        {
            return null;
        }

        // The declared length is taken as bytes here; because only printable ASCII is accepted,
        // bytes and characters match.
        var opcodeBytes = afterLength[..declaredLength];
        foreach (var value in opcodeBytes)
        {
            if (value is < 0x20 or > 0x7E)
            {
                return null;
            }
        }

        return Encoding.ASCII.GetString(opcodeBytes);
    }

    /// <summary>
    /// Consumes one instruction element by element up to its semicolon and leaves position just
    /// past it; any incomplete or malformed element returns false. A complete instruction that is
    /// not a stream instruction still returns true, with a null result.
    /// </summary>
    private static bool TryReadInstruction(
        ReadOnlySpan<byte> buffer,
        ref int position,
        out GuacamoleStreamInstruction? streamInstruction)
    {
        var start = position;
        string? opcode = null;
        string? firstArgument = null;
        string? mediaType = null;
        var payloadStart = 0;
        var payloadLength = 0;
        var element = 0;

        while (true)
        {
            if (!TryReadElement(buffer, ref position, out var valueStart, out var valueLength, out var terminator))
            {
                streamInstruction = null;
                return false;
            }

            var value = buffer.Slice(valueStart, valueLength);
            // The opcode and first argument are decoded as printable ASCII capped at 64 and 32
            // bytes; an over-long or non-printable value becomes null.
            if (element == 0)
            {
                opcode = DecodeAscii(value, 64);
            }
            else if (element == 1)
            {
                firstArgument = DecodeAscii(value, 32);
            }
            else if (element == 2 && opcode == "file")
            {
                mediaType = DecodeAscii(value, 128);
            }
            else if (element == 2 && opcode == "blob")
            {
                // For blob, the third element is recorded only as an offset and length into the
                // buffer, so the payload is neither decoded nor copied.
                payloadStart = valueStart;
                payloadLength = valueLength;
            }

            element++;
            if (terminator == (byte)';')
            {
                break;
            }
        }

        // A null or unmatched opcode, or an undecodable first argument, yields a complete but
        // unreported instruction. Offsets are absolute within the buffer.
        streamInstruction = opcode is "file" or "ack" or "blob" or "end" && firstArgument is not null
            ? new GuacamoleStreamInstruction(opcode, firstArgument, mediaType, start, position - start,
                payloadStart, payloadLength)
            : null;
        return true;
    }

    private static bool TryReadElement(
        ReadOnlySpan<byte> buffer,
        ref int position,
        out int valueStart,
        out int valueLength,
        out byte terminator)
    {
        var declaredLength = 0;
        var digits = 0;
        while (position < buffer.Length && buffer[position] != (byte)'.')
        {
            var digit = buffer[position] - (byte)'0';
            // Rejects a non-digit, or a digit that would make declaredLength*10+digit exceed
            // buffer.Length. This also rules out int overflow, and since every scalar takes at
            // least one byte, a longer length could never fit.
            if (digit is < 0 or > 9 || declaredLength > (buffer.Length - digit) / 10)
            {
                valueStart = 0;
                valueLength = 0;
                terminator = 0;
                return false;
            }

            declaredLength = declaredLength * 10 + digit;
            digits++;
            ++position;
        }

        // No digits, or running out of bytes before the dot, both fail; the caller cannot tell
        // incomplete input from malformed input.
        if (digits == 0 || position >= buffer.Length)
        {
            valueStart = 0;
            valueLength = 0;
            terminator = 0;
            return false;
        }

        ++position;
        valueStart = position;
        // The length counts Unicode scalars, not bytes: "1.é;" declares 1, but the value spans two
        // bytes. Truncated or invalid UTF-8 fails the element.
        for (var scalar = 0; scalar < declaredLength; scalar++)
        {
            if (position >= buffer.Length ||
                System.Text.Rune.DecodeFromUtf8(buffer[position..], out _, out var scalarBytes) != System.Buffers.OperationStatus.Done)
            {
                valueLength = 0;
                terminator = 0;
                return false;
            }

            position += scalarBytes;
        }

        valueLength = position - valueStart;
        // The value must be followed immediately by a comma or a semicolon.
        if (position >= buffer.Length || buffer[position] is not ((byte)',' or (byte)';'))
        {
            terminator = 0;
            return false;
        }

        terminator = buffer[position++];
        return true;
    }

    /// <summary>
    /// Returns null rather than throwing when the value exceeds maximumLength bytes or holds any
    /// byte outside 0x20 to 0x7E.
    /// </summary>
    private static string? DecodeAscii(ReadOnlySpan<byte> value, int maximumLength)
    {
        if (value.Length > maximumLength)
        {
            return null;
        }

        foreach (var item in value)
        {
            if (item is < 0x20 or > 0x7E)
            {
                return null;
            }
        }

        return Encoding.ASCII.GetString(value);
    }
}
