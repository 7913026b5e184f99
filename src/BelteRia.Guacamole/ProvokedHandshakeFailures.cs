using System;
using System.Collections.Generic;

namespace BelteRia.Guacamole;

/// <summary>
/// Distinguishes agent-controlled handshake failures from client-visible reconnect stalls.
/// Before provoking a handshake failure, the caller records an expected failure; a later
/// log line reporting that the "connect" instruction was not received is attributed to
/// one such expectation if it was recorded within the window.
/// </summary>
public sealed class ProvokedHandshakeFailures
{
    private const string Message = "Handshake failed, \"connect\" instruction was not received.";
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

    private readonly TimeProvider timeProvider;
    private readonly object gate = new();
    private readonly Queue<DateTimeOffset> expected = new();

    /// <summary>
    /// A null provider falls back to the system clock; tests can pass a fake one to move time.
    /// </summary>
    public ProvokedHandshakeFailures(TimeProvider? timeProvider = null)
    {
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    public void Expect()
    {
        DateTimeOffset now = timeProvider.GetUtcNow();
        lock (gate)
        {
            Prune(now);
            expected.Enqueue(now);
        }
    }

    public bool TryAttribute(string? line)
    {
        // Ordinal substring match: the line may carry prefixes such as timestamps, but the message
        // text must match exactly.
        if (line == null || !line.Contains(Message, StringComparison.Ordinal))
            return false;

        DateTimeOffset now = timeProvider.GetUtcNow();
        lock (gate)
        {
            Prune(now);
            if (expected.Count == 0)
                return false;

            // Each matching line consumes exactly one expectation, so two lines after a single
            // Expect call leave the second unattributed.
            expected.Dequeue();
            return true;
        }
    }

    private void Prune(DateTimeOffset now)
    {
        // Expectations are enqueued in time order, so only the head can be older than the window;
        // anything recorded over 60 seconds before now is dropped and can no longer absorb a
        // failure.
        while (expected.Count > 0 && now - expected.Peek() > Window)
            expected.Dequeue();
    }
}
