using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace BelteRia.Infrastructure.Persistence;

/// <summary>
/// Prepares the database schema.
///
/// A missing file means a first run and is created by migration. A file with
/// migration history is brought up to date by applying whatever is pending.
/// A file without history but also without any tables is migrated like a
/// new one.
///
/// A file that has tables but no migration history cannot be compared with
/// the current model, so it is refused outright and left untouched.
/// </summary>
public static class SchemaInitializer
{
    // The migrations journal table EF writes.
    private const string HistoryTable = "__EFMigrationsHistory";

    /// <summary>
    /// Brings the schema to the current model version. See the class doc
    /// comment for the file states.
    /// </summary>
    public static SchemaOutcome Prepare(BelteRiaDbContext context, string databasePath)
    {
        // The other path parameter is used only in the exception message, so only the context is
        // checked.
        ArgumentNullException.ThrowIfNull(context);

        // Asks the provider whether the file exists without creating it, so a missing file is not
        // mistaken for an empty one.
        if (!context.Database.GetService<IRelationalDatabaseCreator>().Exists())
        {
            // Migrate creates the file and applies every migration, recording them in the history
            // table.
            context.Database.Migrate();
            return SchemaOutcome.Created;
        }

        // Existence alone cannot tell these apart: a file can hold tables and
        // still carry no history at all.
        var versioned = TableExists(context, HistoryTable);

        // No history table: only an empty file can be migrated safely, anything else would be
        // built over unknown tables.
        if (!versioned)
        {
            // A file with no tables at all is treated as a new database.
            if (CountUserTables(context) == 0)
            {
                context.Database.Migrate();
                return SchemaOutcome.Created;
            }

            // Thrown before any write, so the existing file is left exactly as it was.
            throw new UnversionedDatabaseException(databasePath);
        }

        // Skips Migrate when nothing is pending, so callers can tell a current schema from an
        // upgraded one.
        if (!context.Database.GetPendingMigrations().Any())
        {
            return SchemaOutcome.AlreadyCurrent;
        }

        context.Database.Migrate();
        return SchemaOutcome.Migrated;
    }

    /// <summary>
    /// Opens the connection if needed and leaves it open; EF reuses the same connection afterwards.
    /// </summary>
    private static bool TableExists(BelteRiaDbContext context, string name)
    {
        var connection = context.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
        {
            connection.Open();
        }

        using var command = connection.CreateCommand();
        // Parameterised so the table name is bound, not spliced into the SQL.
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name";
        var parameter = command.CreateParameter();
        parameter.ParameterName = "$name";
        parameter.Value = name;
        command.Parameters.Add(parameter);

        // SQLite returns COUNT as a 64-bit integer; converting with the invariant culture keeps
        // the result culture-independent.
        return Convert.ToInt64(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) > 0;
    }

    private static long CountUserTables(BelteRiaDbContext context)
    {
        var connection = context.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
        {
            connection.Open();
        }

        using var command = connection.CreateCommand();
        // Excludes SQLite's internal tables, such as sqlite_sequence, so a file holding only those
        // counts as empty.
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
        return Convert.ToInt64(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }
}
