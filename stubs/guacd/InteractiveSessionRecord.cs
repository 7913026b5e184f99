// The record of one connected session, shared with the IInteractiveSessions stand-in in
// stubs/WindowsHost. Each connection writes one file into $HOME/interactive-sessions, named
// <number>.session with the smallest number from 1 that is free, made of key=value lines:
//   user=<username>
//   domain=<domain>
//   client=<client-name>
//   state=Active
// The connection removes it when it ends. Removing it from outside is a log-off: the connection
// notices within half a second and closes. Without HOME nothing is recorded.
namespace BelteRia.Stubs.Guacd;

internal sealed class InteractiveSessionRecord : IDisposable
{
    private const string Extension = ".session";
    private const string DraftExtension = ".draft";

    private readonly string path;
    private readonly string content;

    private InteractiveSessionRecord(int number, string path, string content)
    {
        Number = number;
        this.path = path;
        this.content = content;
    }

    public int Number { get; }

    private static string? Folder =>
        Environment.GetEnvironmentVariable("HOME") is { Length: > 0 } home ? Path.Combine(home, "interactive-sessions") : null;

    public static InteractiveSessionRecord? Create(string user, string domain, string client)
    {
        if (Folder is not { } folder)
        {
            return null;
        }
        Directory.CreateDirectory(folder);
        var content = $"user={user}\ndomain={domain}\nclient={client}\nstate=Active\n";
        // Written whole under a name readers skip, then moved without overwriting onto the first
        // free number: a record never shows half written, and no two connections share a number.
        var draft = Path.Combine(folder, Guid.NewGuid().ToString("N") + DraftExtension);
        File.WriteAllText(draft, content);
        for (var number = 1; ; number++)
        {
            var path = Path.Combine(folder, number + Extension);
            try
            {
                File.Move(draft, path, overwrite: false);
                return new InteractiveSessionRecord(number, path, content);
            }
            catch (IOException) when (File.Exists(path))
            {
            }
        }
    }

    /// <summary>
    /// Removes records a killed earlier run left behind; none of this run's connections exist yet.
    /// </summary>
    public static void RemoveLeftovers()
    {
        if (Folder is { } folder && Directory.Exists(folder))
        {
            foreach (var leftover in Directory.EnumerateFiles(folder, "*" + Extension)
                         .Concat(Directory.EnumerateFiles(folder, "*" + DraftExtension)))
            {
                File.Delete(leftover);
            }
        }
    }

    /// <summary>
    /// Whether this record is still there. After a log-off its number may already hold a newer
    /// connection's record, so the content is compared too.
    /// </summary>
    public bool IsPresent()
    {
        try
        {
            return File.ReadAllText(path) == content;
        }
        catch (IOException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (IsPresent())
        {
            File.Delete(path);
        }
    }
}
