// Stands in for WindowsInteractiveSessions (WTSEnumerateSessions, WTSLogoffSession): the
// interactive sessions are the records the guacd stand-in keeps in
// <Data.Directory>/engine-home/interactive-sessions (see stubs/guacd/InteractiveSessionRecord.cs).
using System.ComponentModel;
using System.Globalization;
using BelteRia.Service.Configuration;
using BelteRia.Service.Sessions;
using BelteRia.Windows.Security;
using Microsoft.Extensions.Options;

namespace BelteRia.Stubs.WindowsHost;

/// <remarks>
/// Each record is <c>&lt;number&gt;.session</c> with the lines user, domain, client and state;
/// removing it is the log-off, and the guacd stand-in then closes that connection.
/// </remarks>
internal sealed class StandInInteractiveSessions : IInteractiveSessions
{
    private const string Extension = ".session";

    /// <summary>ERROR_CTX_WINSTATION_NOT_FOUND, what Windows answers for an unknown session.</summary>
    private const int SessionNotFound = 7022;

    private readonly StandInAccountDatabase database;
    private readonly string folder;

    public StandInInteractiveSessions(StandInAccountDatabase database, IOptions<BelteRiaOptions> options)
    {
        this.database = database;
        // The home GuacdSupervisor gives the engine.
        folder = Path.Combine(options.Value.Data.Directory, "engine-home", "interactive-sessions");
    }

    /// <inheritdoc/>
    public IReadOnlyList<InteractiveSession> List()
    {
        if (!Directory.Exists(folder))
        {
            return [];
        }

        List<InteractiveSession> sessions = [];
        foreach (var path in Directory.EnumerateFiles(folder, "*" + Extension))
        {
            Dictionary<string, string> fields;
            try
            {
                fields = File.ReadLines(path)
                    .Select(line => line.Split('=', 2))
                    .Where(pair => pair.Length == 2)
                    .ToDictionary(pair => pair[0], pair => pair[1]);
            }
            catch (FileNotFoundException)
            {
                // Logged off since the folder was listed.
                continue;
            }

            if (int.TryParse(Path.GetFileNameWithoutExtension(path), NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                && Enum.TryParse<InteractiveSessionState>(fields.GetValueOrDefault("state"), ignoreCase: true, out var state))
            {
                var domain = fields.GetValueOrDefault("domain") is { Length: > 0 } named ? named : null;
                var user = database.FindUser(domain, fields.GetValueOrDefault("user") ?? string.Empty);
                sessions.Add(new InteractiveSession(id, state, user?.Sid, fields.GetValueOrDefault("client")));
            }
        }

        return sessions;
    }

    /// <inheritdoc/>
    public void LogOff(int sessionId)
    {
        var path = Path.Combine(folder, sessionId.ToString(CultureInfo.InvariantCulture) + Extension);
        if (!File.Exists(path))
        {
            throw new Win32Exception(SessionNotFound, $"Could not log off interactive session {sessionId} (error {SessionNotFound}).");
        }

        File.Delete(path);
    }
}
