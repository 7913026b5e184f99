/*
 * Exercises a per-session transfer area that stores uploaded files under a temporary data
 * directory. It checks naming rules, size and count limits, stalled uploads, and how transfer
 * tokens behave when swept. Each test builds a fresh area through the Area helper. It feeds the
 * area bytes through Write, which wraps a run of 'x' characters in a memory stream.
 */
using System.Text;
using BelteRia.Domain.Transfers;
using BelteRia.Service.Configuration;
using BelteRia.Service.Sessions;
using BelteRia.Tests.Application;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelteRia.Tests.Sessions;

public sealed class SessionTransferAreaTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, which Dispose removes recursively, so areas
    /// from separate tests never share files.
    /// </summary>
    private readonly string dataDirectory = Directory.CreateTempSubdirectory("transfer-").FullName;

    public void Dispose() => Directory.Delete(dataDirectory, recursive: true);

    [Fact]
    public async Task StoresListsReplacesResolvesRemovesAndDiscards()
    {
        var area = Area(new TransferOptions());

        Assert.Equal(TransferRefusal.None, (await Write(area, "relatório final.pdf", 5)).Refusal);
        // Writing the same name again replaces the 5-byte file, so the listing below still holds
        // one entry, now of 7 bytes.
        var (file, refusal) = await Write(area, "relatório final.pdf", 7);

        Assert.Equal(TransferRefusal.None, refusal);
        Assert.Equal(7, Assert.Single(area.List()).Bytes);
        Assert.Equal(file!.Name, Path.GetFileName(area.ResolveExisting("relatório final.pdf")));
        // The session name "$abc" is expected to map to a folder named abc under transfers in the
        // data directory.
        Assert.Equal(Path.Combine(dataDirectory, "transfers", "abc"), area.Path);
        Assert.True(area.Remove("relatório final.pdf"));
        // The second removal returns false because the file is already gone.
        Assert.False(area.Remove("relatório final.pdf"));

        area.Discard();
        Assert.False(Directory.Exists(area.Path));
    }

    /// <summary>
    /// Reserved Windows device names are refused with or without an extension and in any letter
    /// case, as con and Lpt1.log show.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("../escape.txt")]
    [InlineData("a\\b.txt")]
    [InlineData("a:b.txt")]
    [InlineData("tab\there")]
    [InlineData("trailing.")]
    [InlineData("trailing ")]
    [InlineData("con")]
    [InlineData("Lpt1.log")]
    [InlineData("~belteria-0123")]
    public async Task RefusesNamesThatAreNotOnePlainFileName(string name)
    {
        var area = Area(new TransferOptions());

        // Each refused name must also fail to resolve to an existing path.
        Assert.Equal(TransferRefusal.UnusableName, (await Write(area, name, 1)).Refusal);
        Assert.Null(area.ResolveExisting(name));
    }

    // The area already holds "old.bin" with 8 bytes; at most 10 bytes a file, 16 in all.
    [Theory]
    [InlineData("new.bin", 11, 5, TransferRefusal.FileTooLarge)]
    [InlineData("new.bin", 9, 5, TransferRefusal.SessionQuotaExceeded)]
    [InlineData("old.bin", 9, 5, TransferRefusal.None)]          // a replaced file frees its bytes
    [InlineData("new.bin", 1, 1, TransferRefusal.TooManyFiles)]
    [InlineData("OLD.bin", 1, 1, TransferRefusal.None)]          // replacing adds no file
    public async Task EnforcesTheFileSessionAndCountLimits(string name, int bytes, int maxFiles, TransferRefusal expected)
    {
        var limits = new TransferOptions { MaxFileBytes = 10, MaxSessionBytes = 16, MaxFilesPerSession = maxFiles };
        var area = Area(limits);
        await Write(area, "old.bin", 8);

        // Traced against old.bin at 8 bytes: 11 exceeds the 10-byte file limit, and 9 more would
        // make 17, over the 16-byte total. Replacing old.bin with 9 bytes leaves 9 in all. A
        // second file breaks a one-file limit. OLD.bin matches old.bin despite its case, so it
        // replaces the file and adds none.
        Assert.Equal(expected, (await Write(area, name, bytes)).Refusal);

        // A refused upload leaves nothing behind, in the listing or on disk.
        var held = expected == TransferRefusal.None ? bytes : 8;
        Assert.Equal(held, Assert.Single(area.List()).Bytes);
        // Exactly one file must be on disk, so a refused write must not leave a partial file
        // behind.
        Assert.Single(Directory.GetFiles(area.Path));
    }

    [Fact]
    public async Task AStalledBodyIsRefusedAsNoProgress()
    {
        // A one-second idle timeout keeps the test short; the stream delivers one byte and then
        // stalls.
        var area = Area(new TransferOptions { IdleTimeoutSeconds = 1 });

        var (_, refusal) = await area.WriteAsync("slow.bin", new StalledStream(), CancellationToken.None);

        // The test can only finish if the area cancels the pending read once no bytes arrive
        // within the timeout.
        Assert.Equal(TransferRefusal.NoProgress, refusal);
        Assert.Empty(Directory.GetFiles(area.Path));
    }

    [Fact]
    public void AReissuedTokenStaysActivatableWhenTheOlderOneIsSwept()
    {
        var clock = new ManualClock();
        var tokens = new SessionTransferTokenStore(clock, NullLogger<SessionTransferTokenStore>.Instance);
        var area = Area(new TransferOptions());
        // The first token for ticket-1 expires after one minute, the reissued one after ten.
        tokens.Issue(area.AccountSid, "ticket-1", clock.Now.AddMinutes(1));
        var reissued = tokens.Issue(area.AccountSid, "ticket-1", clock.Now.AddMinutes(10));

        clock.Now = clock.Now.AddMinutes(2);
        // Two minutes later only the first token has expired, so the sweep removes exactly one.
        Assert.Equal(1, tokens.Sweep());

        using var revocation = tokens.Activate("ticket-1", area);
        // Activating by ticket must still bind the area to the reissued token after the older
        // token for the same ticket was swept.
        Assert.Same(area, tokens.Resolve(reissued));
    }

    private SessionTransferArea Area(TransferOptions limits) =>
        new("$abc", "S-1-5-21-1-2-3-1001", new TransferSettings { Enabled = true }, limits, dataDirectory);

    private static Task<(TransferredFile? File, TransferRefusal Refusal)> Write(SessionTransferArea area, string name, int bytes) =>
        area.WriteAsync(name, new MemoryStream(Encoding.ASCII.GetBytes(new string('x', bytes))), CancellationToken.None);

    /// <summary>Sends a byte, then nothing until cancelled.</summary>
    private sealed class StalledStream : MemoryStream
    {
        private bool sent;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (!sent)
            {
                sent = true;
                buffer.Span[0] = 1;
                return 1;
            }
            // Waits until the caller cancels; Task.Delay then throws, so the return below is not
            // reached on cancellation.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return 0;
        }
    }
}
