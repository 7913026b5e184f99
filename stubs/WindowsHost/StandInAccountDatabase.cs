// Stands in for the Windows host's security accounts manager: the users and groups of
// accounts.json, shipped beside the service. Changes go to a copy in the data folder.
using System.Text.Json;
using BelteRia.Domain.Identity;
using BelteRia.Service.Configuration;
using Microsoft.Extensions.Options;

namespace BelteRia.Stubs.WindowsHost;

/// <summary>
/// The stand-in account database. It is read from the data folder's accounts.json when a change
/// has been written there, else from the one shipped in the service's folder.
/// </summary>
internal sealed class StandInAccountDatabase
{
    private const string FileName = "accounts.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        WriteIndented = true,
    };

    private readonly object gate = new();
    private readonly string workingCopy;
    private StandInAccounts? accounts;

    public StandInAccountDatabase(IOptions<BelteRiaOptions> options)
    {
        workingCopy = Path.Combine(options.Value.Data.Directory, FileName);
    }

    public StandInAccounts Current
    {
        get
        {
            lock (gate)
            {
                return accounts ??= Load();
            }
        }
    }

    /// <summary>
    /// Whether a typed name names an entry: <c>.\name</c> and a bare name look in this host's own
    /// database, <c>DOMAIN\name</c> in that domain only.
    /// </summary>
    public static bool Names(string? typedDomain, string typedName, string domain, string name) =>
        string.Equals(typedName, name, StringComparison.OrdinalIgnoreCase)
        && (typedDomain is null or LogonIdentity.LocalAuthority || string.Equals(typedDomain, domain, StringComparison.OrdinalIgnoreCase));

    public StandInUser? FindUser(string? domain, string name) =>
        Current.Users.FirstOrDefault(user => Names(domain, name, user.Domain, user.Name));

    public StandInUser? FindUser(string sid) =>
        Current.Users.FirstOrDefault(user => string.Equals(user.Sid, sid, StringComparison.OrdinalIgnoreCase));

    public StandInGroup? FindGroup(string sid) =>
        Current.Groups.FirstOrDefault(group => string.Equals(group.Sid, sid, StringComparison.OrdinalIgnoreCase));

    /// <summary>Replaces the user with the same SID and writes the database to the data folder.</summary>
    public void Replace(StandInUser changed)
    {
        lock (gate)
        {
            var current = accounts ??= Load();
            var updated = current with
            {
                Users = [.. current.Users.Select(user => string.Equals(user.Sid, changed.Sid, StringComparison.OrdinalIgnoreCase) ? changed : user)],
            };

            // Written whole beside the copy and then moved over it, so a reader never sees half of it.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(workingCopy))!);
            var draft = workingCopy + ".draft";
            File.WriteAllText(draft, JsonSerializer.Serialize(updated, Json));
            File.Move(draft, workingCopy, overwrite: true);
            accounts = updated;
        }
    }

    private StandInAccounts Load()
    {
        var path = File.Exists(workingCopy) ? workingCopy : Path.Combine(AppContext.BaseDirectory, FileName);
        return JsonSerializer.Deserialize<StandInAccounts>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException($"The stand-in account database {path} is empty.");
    }
}
