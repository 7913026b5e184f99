/*
 * Checks that terminating one session of ActiveSessionRegistry cancels only that session's token,
 * returns the ended session with its recorded Windows session id, removes it from the list, and
 * returns null on a second attempt.
 */
using BelteRia.Service.Sessions;

namespace BelteRia.Tests.Sessions;

public sealed class ActiveSessionRegistryTests
{
    [Fact]
    public void TerminateCancelsThatRelayAndRemovesItOnce()
    {
        var registry = new ActiveSessionRegistry();
        using var first = new CancellationTokenSource();
        using var second = new CancellationTokenSource();
        registry.Register(Session("$1"), first);
        registry.Register(Session("$2"), second);
        // Ties Windows session 4 to "$1", and Terminate hands that id back.
        registry.RecordWindowsSession("$1", 4);

        var ended = registry.Terminate("$1");

        Assert.Equal(4, ended?.WindowsSessionId);
        Assert.True(first.IsCancellationRequested);
        Assert.False(second.IsCancellationRequested);
        Assert.Equal("$2", Assert.Single(registry.List()).ConnectionId);
        // A repeated terminate finds nothing and returns null.
        Assert.Null(registry.Terminate("$1"));
    }

    private static ActiveSession Session(string connectionId) => new()
    {
        ConnectionId = connectionId,
        AccountSid = "S-1-5-21-1-2-3-1001",
        AccountDisplayName = "HOST\\ana",
        ResourceId = Guid.NewGuid(),
        ResourceName = "Desktop",
        ClientAddress = "127.0.0.1",
        StartedAtUtc = DateTimeOffset.UtcNow,
    };
}
