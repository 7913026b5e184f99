namespace BelteRia.Printing.Protocol;

/// <summary>
/// Decides whether a printer or machine name an agent publishes can be kept.
/// </summary>
public static class PrinterNameRule
{
    // The longest name kept, matching the stored machine name column.
    private const int MaximumLength = 200;

    /// <summary>
    /// Refuses blank names, names over 200 characters and names holding a control
    /// character: above all '\n', which separates the names the engine receives.
    /// </summary>
    public static PrinterNameRejection Evaluate(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return PrinterNameRejection.Missing;
        }
        if (name.Length > MaximumLength)
        {
            return PrinterNameRejection.TooLong;
        }
        return name.Any(char.IsControl) ? PrinterNameRejection.ControlCharacter : PrinterNameRejection.None;
    }

    public static bool IsAcceptable(string? name) => Evaluate(name) == PrinterNameRejection.None;
}
