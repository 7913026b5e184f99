namespace BelteRia.Printing.Protocol;

/// <summary>
/// Why <see cref="PrinterNameRule"/> refused a name; <see cref="None"/>, the default, accepts it.
/// </summary>
public enum PrinterNameRejection
{
    None,
    Missing,
    TooLong,
    ControlCharacter,
}
