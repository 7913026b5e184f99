namespace BelteRia.Infrastructure.Persistence;

/// <summary>
/// The file at <see cref="Path"/> exists and has tables but no migrations
/// journal, so its schema cannot be compared with the current model. The
/// database is refused and left unchanged.
/// </summary>
public sealed class UnversionedDatabaseException : Exception
{
    /// <summary>
    /// The message carries the path and the recovery steps, because the service refuses to start on
    /// this file without them.
    /// </summary>
    public UnversionedDatabaseException(string path)
        : base(
            "The database at " + path + " predates schema versioning and cannot be upgraded "
            + "automatically: it has tables but no migration history, so its schema cannot be "
            + "compared with the current model. Move the file aside (the service recreates it, "
            + "generating a new self-signed certificate) or restore a backup taken from a "
            + "versioned installation. No data has been changed.")
    {
        // Kept on the exception so callers can report or move the file without parsing the
        // message.
        Path = path;
    }

    public string Path { get; }
}
