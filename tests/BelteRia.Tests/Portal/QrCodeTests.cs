using BelteRia.Service.Api;

namespace BelteRia.Tests.Portal;

public sealed class QrCodeTests
{
    [Theory]
    [InlineData("otpauth://totp/BelteRia:ana?secret=JBSWY3DPEHPK3PXP&issuer=BelteRia")]
    [InlineData("x")]
    public void EncodesToASquareWithAQuietZoneAndFinderPatterns(string text)
    {
        var symbol = QrCode.Encode(text);

        // 17 + 4 × version modules, plus four light modules on each side.
        var version = (symbol.Size - 8 - 17) / 4;
        Assert.True(version >= 1 && symbol.Size == 17 + 4 * version + 8, $"Size {symbol.Size}");

        // A light quiet zone, then the finder patterns' dark outer rings at three corners.
        Assert.False(symbol[0, 0] || symbol[3, symbol.Size - 1] || symbol[symbol.Size - 1, 3]);
        Assert.True(symbol[4, 4] && symbol[symbol.Size - 5, 4] && symbol[4, symbol.Size - 5]);
        Assert.False(symbol[5, 5]);
        Assert.True(symbol[6, 6]);
    }
}
