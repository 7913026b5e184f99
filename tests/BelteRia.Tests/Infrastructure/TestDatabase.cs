using System.Security.Cryptography;
using BelteRia.Domain.Security;
using BelteRia.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace BelteRia.Tests.Infrastructure;

/// <summary>A real SQLite file in a temp folder; every context it hands out is a new one.</summary>
internal sealed class TestDatabase : IDbContextFactory<BelteRiaDbContext>, IDisposable
{
    /// <summary>
    /// Each instance gets its own unique temp folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("belteria-db-").FullName;

    /// <summary>
    /// With prepare set to false, no schema is created and the file is not opened.
    /// </summary>
    public TestDatabase(bool prepare = true)
    {
        Path = System.IO.Path.Combine(folder, "belteria.db");
        if (prepare)
        {
            using var context = CreateDbContext();
            SchemaInitializer.Prepare(context, Path);
        }
    }

    public string Path { get; }

    public string Folder => folder;

    /// <summary>
    /// Every call returns a new context. Reads then hit the file instead of entities tracked by the
    /// writing context.
    /// </summary>
    public BelteRiaDbContext CreateDbContext() =>
        new(new DbContextOptionsBuilder<BelteRiaDbContext>().UseSqlite("Data Source=" + Path).Options);

    public void Dispose()
    {
        // Pooled SQLite connections keep the file open. The pools are cleared first so that
        // deleting the folder can remove the file.
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, recursive: true);
    }
}

/// <summary>A fixed clock for the stores' time stamps.</summary>
internal sealed class FixedTime(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// The setter lets a test move time between steps.
    /// </summary>
    public DateTimeOffset Now { get; set; } = now;

    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>AES-GCM with a per-instance key: "nonce.tag.cipher" in base64.</summary>
internal sealed class AesGcmTestProtector : ISecretProtector
{
    /// <summary>
    /// The key is random per instance. Another instance cannot unprotect values made by this one.
    /// </summary>
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);

    public string Protect(ReadOnlySpan<byte> plaintext)
    {
        // A fresh 12-byte nonce is drawn per call, since AES-GCM must never reuse a nonce under
        // one key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        // GCM ciphertext is the same length as the plaintext. The 16-byte tag is kept separately.
        var cipher = new byte[plaintext.Length];
        using var aes = new AesGcm(key, tag.Length);
        aes.Encrypt(nonce, plaintext, cipher, tag);
        return string.Join('.', Convert.ToBase64String(nonce), Convert.ToBase64String(tag), Convert.ToBase64String(cipher));
    }

    public byte[] Unprotect(string protectedValue)
    {
        // Base64 never contains '.', so splitting on it gives exactly nonce, tag and cipher.
        var parts = protectedValue.Split('.');
        var cipher = Convert.FromBase64String(parts[2]);
        var plain = new byte[cipher.Length];
        // The tag size must match the 16 bytes used in Protect.
        using var aes = new AesGcm(key, 16);
        try
        {
            aes.Decrypt(Convert.FromBase64String(parts[0]), cipher, Convert.FromBase64String(parts[1]), plain);
        }
        catch (CryptographicException exception)
        {
            // A wrong key or altered data fails the tag check. The failure is mapped to the
            // exception the stores' callers expect.
            throw new SecretProtectionException("Not protected with this key.", exception);
        }

        return plain;
    }
}
