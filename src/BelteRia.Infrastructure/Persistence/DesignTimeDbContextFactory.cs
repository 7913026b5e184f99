/*
 * Builds a context on a throwaway SQLite file so EF Core design-time tools, such as migrations,
 * can create the context without the service running.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace BelteRia.Infrastructure.Persistence;

internal sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<BelteRiaDbContext>
{
    public BelteRiaDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<BelteRiaDbContext>()
            .UseSqlite("Data Source=design-time-only.db")
            .Options;

        return new BelteRiaDbContext(options);
    }
}
