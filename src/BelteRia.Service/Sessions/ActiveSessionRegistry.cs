using System.Collections.Concurrent;

namespace BelteRia.Service.Sessions;

/// <summary>
/// This node's live relays by connection id, each with the source that cancels it, so an
/// administrator can list them and cut one off.
/// </summary>
public sealed class ActiveSessionRegistry
{
    private readonly ConcurrentDictionary<string, Entry> entries = new(StringComparer.Ordinal);

    /// <summary>Adds a started session; <paramref name="relay"/> ends its relay when cancelled.</summary>
    /// <exception cref="InvalidOperationException">The connection id is already registered.</exception>
    public void Register(ActiveSession session, CancellationTokenSource relay)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(relay);

        if (!entries.TryAdd(session.ConnectionId, new Entry(session, relay)))
        {
            throw new InvalidOperationException($"Session {session.ConnectionId} is already registered.");
        }
    }

    /// <summary>Removes a session whose relay has ended. Unknown ids are ignored.</summary>
    public void Unregister(string connectionId) => entries.TryRemove(connectionId, out _);

    public IReadOnlyList<ActiveSession> List() => [.. entries.Values.Select(static entry => entry.Session)];

    /// <summary>
    /// Removes the session and cancels its relay, which then closes the browser's socket. Null
    /// when no such session is registered here.
    /// </summary>
    public ActiveSession? Terminate(string connectionId)
    {
        if (string.IsNullOrEmpty(connectionId) || !entries.TryRemove(connectionId, out var entry))
        {
            return null;
        }

        try
        {
            entry.Relay.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The relay ended and let go of its source while this ran.
        }

        return entry.Session;
    }

    /// <summary>Records the Windows session the relay's logon produced, once it is known.</summary>
    public void RecordWindowsSession(string connectionId, int windowsSessionId)
    {
        while (entries.TryGetValue(connectionId, out var entry)
            && !entries.TryUpdate(connectionId, entry with { Session = entry.Session with { WindowsSessionId = windowsSessionId } }, entry))
        {
            // Another update won the race; read the entry again.
        }
    }

    private sealed record Entry(ActiveSession Session, CancellationTokenSource Relay);
}
