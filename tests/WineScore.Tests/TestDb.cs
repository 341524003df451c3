/*
 * Gives each test its own SQLite file in a fresh temp folder, migrated up front unless asked not
 * to be. It also serves as the context factory for that file. Dispose clears the connection pools
 * and deletes the folder with everything written into it.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using WineScore.Data;

namespace WineScore.Tests;

/// <summary>A SQLite file in its own temp folder, migrated by the project's own migration.</summary>
public sealed class TestDb : IDisposable, IDbContextFactory<WineScoreDbContext>
{
    /// <summary>
    /// The temp subdirectory gets a unique name, so parallel fixtures never share a file.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("winescore-tests-").FullName;
    public string Path { get; }

    public TestDb(string fileName = "test.sqlite", bool migrate = true)
    {
        Path = System.IO.Path.Combine(Folder, fileName);
        // With migrate false no context is opened, so the file does not exist until the first
        // context creates it.
        if (migrate)
        {
            using var db = CreateDbContext();
            db.Database.Migrate();
        }
    }

    public DbContextOptions<WineScoreDbContext> Options =>
        new DbContextOptionsBuilder<WineScoreDbContext>().UseSqlite($"Data Source={Path}").Options;

    public WineScoreDbContext CreateDbContext() => new(Options);

    public void Dispose()
    {
        // Pooled connections hold the file open, and the folder cannot be deleted until they are
        // released.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}
