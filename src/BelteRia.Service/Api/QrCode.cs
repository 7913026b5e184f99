using QRCoder;

namespace BelteRia.Service.Api;

/// <summary>
/// A QR symbol as a square of modules, drawn by the browser from its rows.
/// </summary>
/// <remarks>
/// The square includes the four-module light quiet zone on every side, so it scans as drawn:
/// <see cref="Size"/> is 17 + 4 × version + 8 modules.
/// </remarks>
public sealed class QrCode
{
    private readonly IReadOnlyList<System.Collections.BitArray> modules;

    private QrCode(IReadOnlyList<System.Collections.BitArray> modules)
    {
        this.modules = modules;
    }

    /// <summary>Modules per side, quiet zone included.</summary>
    public int Size => this.modules.Count;

    /// <summary>Whether the module at <paramref name="column"/>, <paramref name="row"/> is dark.</summary>
    public bool this[int column, int row] => this.modules[row][column];

    /// <summary>Encodes <paramref name="text"/> at error-correction level M, in the smallest version that holds it.</summary>
    public static QrCode Encode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        using var data = QRCodeGenerator.GenerateQrCode(text, QRCodeGenerator.ECCLevel.M);

        return new QrCode(data.ModuleMatrix.ToArray());
    }
}
