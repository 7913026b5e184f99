/*
 * Recognises PDF bytes by their leading header, and treats content as complete only when trailer
 * markers also appear near its end.
 */
using System.Text;

namespace BelteRia.Domain.Printing;

public static class PdfSignature
{
    private const int TrailerWindow = 2048;
    private static readonly byte[] Header = Encoding.ASCII.GetBytes("%PDF-");

    public static bool HasHeader(ReadOnlySpan<byte> content) =>
        content.Length >= Header.Length &&
        content[..Header.Length].SequenceEqual(Header);

    public static bool IsComplete(ReadOnlySpan<byte> content)
    {
        if (!HasHeader(content))
        {
            return false;
        }

        // Only the last 2048 bytes are searched; shorter content is scanned whole because start
        // clamps to zero.
        var start = Math.Max(0, content.Length - TrailerWindow);
        var tail = Encoding.ASCII.GetString(content[start..]);
        return tail.Contains("startxref", StringComparison.Ordinal) &&
               tail.Contains("%%EOF", StringComparison.Ordinal);
    }
}
