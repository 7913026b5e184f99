namespace BelteRia.Guacamole;

/// <summary>
/// Describes one complete Guacamole instruction located in a host buffer.
/// </summary>
public readonly record struct GuacamoleStreamInstruction(
    string Opcode,
    string StreamIndex,
    string MediaType,
    int InstructionStart,
    int ByteLength,
    int PayloadStart,
    int PayloadLength);
