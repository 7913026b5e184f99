using System.Text;
using BelteRia.Guacamole;

namespace BelteRia.Tests.Guacamole;

public sealed class GuacamoleInstructionReaderTests
{
    [Fact]
    public async Task ReadsInstructionsSplitAcrossReadsThenNullAtCleanEnd()
    {
        // "é" is two bytes and the emoji four, but each counts as one in its length prefix, and
        // the ';' inside an element does not end the instruction. The second is exactly the
        // maximum of 24 bytes.
        var wire = "4.sync,3.a;é,2.😀!;4.args,13.VERSION_1_5_0;";
        var reader = new GuacamoleInstructionReader(new TrickleStream(Encoding.UTF8.GetBytes(wire)), 1, 24);

        Assert.Equal("sync(a;é, 😀!)", (await reader.ReadAsync())?.ToString());
        Assert.Equal("args(VERSION_1_5_0)", (await reader.ReadAsync())?.ToString());
        Assert.Null(await reader.ReadAsync());
    }

    [Theory]
    [InlineData("4.sync,2.12")]                 // truncated inside an element
    [InlineData("4.sync,2.12,")]                // truncated after a comma
    [InlineData("4.args,20.01234567890123456789;")] // 31 bytes against a maximum of 24
    [InlineData("4.sync,99999999999999.1;")]    // a length no instruction within the maximum holds
    [InlineData("4.sync,x.1;")]
    [InlineData(".;")]
    [InlineData("4.sync:1.1;")]
    [InlineData("0.,1.x;")]
    public async Task RejectsTruncatedOversizedOrMalformedInput(string wire)
    {
        var reader = new GuacamoleInstructionReader(new MemoryStream(Encoding.UTF8.GetBytes(wire)), 8, 24);

        await Assert.ThrowsAsync<GuacamoleProtocolException>(() => reader.ReadAsync());
    }

    [Fact]
    public void ParseRefusesAnInternalInstructionAsAProtocolError()
    {
        Assert.Throws<GuacamoleProtocolException>(() => GuacamoleInstruction.Parse("0.,1.x"));
    }

    [Fact]
    public async Task RejectsInvalidUtf8()
    {
        var reader = new GuacamoleInstructionReader(new MemoryStream([(byte)'1', (byte)'.', 0xFF, (byte)';']), 8, 24);

        await Assert.ThrowsAsync<GuacamoleProtocolException>(() => reader.ReadAsync());
    }

    /// <summary>Hands out one byte per read, as a slow peer would.</summary>
    private sealed class TrickleStream(byte[] data) : MemoryStream(data)
    {
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            base.ReadAsync(buffer[..Math.Min(1, buffer.Length)], cancellationToken);
    }
}
