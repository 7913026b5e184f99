/*
 * Checks SchemaInitializer.Prepare against three starting files: a new one, one migrated only up
 * to an earlier named migration and holding a row, and one with no migration history. Each context
 * is disposed before the next Prepare, so every check sees what was committed to the file.
 */
using BelteRia.Domain.Resources;
using BelteRia.Infrastructure.Persistence;
using BelteRia.Infrastructure.Resources;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BelteRia.Tests.Infrastructure;

public sealed class SchemaTests
{
    [Fact]
    public void A_fresh_database_is_created_then_found_current_with_the_model_unchanged()
    {
        // prepare: false leaves the file untouched so Prepare is the first to create the schema.
        using var database = new TestDatabase(prepare: false);

        using (var context = database.CreateDbContext())
        {
            Assert.Equal(SchemaOutcome.Created, SchemaInitializer.Prepare(context, database.Path));
        }

        using var again = database.CreateDbContext();
        Assert.Equal(SchemaOutcome.AlreadyCurrent, SchemaInitializer.Prepare(again, database.Path));
        // No pending model changes and every known migration applied means the model and the file
        // agree.
        Assert.False(again.Database.HasPendingModelChanges());
        Assert.Equal(again.Database.GetMigrations(), again.Database.GetAppliedMigrations());
    }

    [Fact]
    public async Task A_database_of_the_previous_release_is_migrated_and_keeps_its_rows()
    {
        using var database = new TestDatabase(prepare: false);
        var id = Guid.NewGuid();
        using (var context = database.CreateDbContext())
        {
            // Migrating to that named migration stops there, so the insert uses only the columns
            // the table had at that point.
            context.GetService<IMigrator>().Migrate("20260909140336_AddPrintAgentBindings");
            context.Database.ExecuteSql(
                $"INSERT INTO Resources (Id, Name, Kind, IsEnabled, CreatedAtUtc) VALUES ({id}, {"Desktop"}, {"Desktop"}, {true}, {DateTimeOffset.UnixEpoch})");
        }

        using (var context = database.CreateDbContext())
        {
            Assert.Equal(SchemaOutcome.Migrated, SchemaInitializer.Prepare(context, database.Path));
        }

        var resource = await new SqlitePublishedResourceStore(database).FindAsync(id);
        Assert.Equal("Desktop", resource!.Name);
        // The migration must give the pre-existing row a false StartMaximized.
        Assert.False(resource.StartMaximized);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_file_without_history_is_migrated_only_when_it_holds_no_tables(bool hasTable)
    {
        using var database = new TestDatabase(prepare: false);
        using (var connection = new SqliteConnection("Data Source=" + database.Path))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The other branch only sets user_version, leaving a file that exists but holds no
            // tables.
            command.CommandText = hasTable ? "CREATE TABLE Unrelated (Value TEXT)" : "PRAGMA user_version = 1";
            command.ExecuteNonQuery();
        }

        using var context = database.CreateDbContext();
        if (hasTable)
        {
            // A file with a foreign table and no history is refused, and no migration is applied
            // to it.
            Assert.Throws<UnversionedDatabaseException>(() => SchemaInitializer.Prepare(context, database.Path));
            Assert.Empty(context.Database.GetAppliedMigrations());
        }
        else
        {
            Assert.Equal(SchemaOutcome.Created, SchemaInitializer.Prepare(context, database.Path));
        }
    }
}
