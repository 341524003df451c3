/*
 * Gives EF Core design-time tools, such as migration commands, a context on the local SQLite file
 * winescore.dev.sqlite, resolved against the working directory; args are ignored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace WineScore.Data;

public class WineScoreDbContextFactory : IDesignTimeDbContextFactory<WineScoreDbContext>
{
    public WineScoreDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<WineScoreDbContext>();
        optionsBuilder.UseSqlite("Data Source=winescore.dev.sqlite");
        return new WineScoreDbContext(optionsBuilder.Options);
    }
}
