/*
 * Runs the program's startup database steps against a real data folder: legacy migration,
 * corruption recovery, EF migration, WAL mode and first-run seeding. It checks seeding, backups
 * and recovery end to end. A module initializer points the data location at a temp folder before
 * AppPaths is read. Every test instance empties that folder in its constructor, and Start repeats
 * the startup sequence, so a test can restart the program several times within one test.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using WineScore.App.Services;
using WineScore.Data;

namespace WineScore.Tests;

// The program keeps its data under the local application data folder; the tests point that at a
// temp folder before AppPaths is first read. The tests that use it run one after another in this
// class, each on an emptied folder.
public class StartupTests : IDisposable
{
    [ModuleInitializer]
    internal static void UseTempDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("winescore-data-").FullName);

    /// <summary>
    /// This factory reads AppPaths.DatabasePath on every call, so contexts follow the current data
    /// folder.
    /// </summary>
    private static readonly IDbContextFactory<WineScoreDbContext> Factory = new LiveDbFactory();

    /// <summary>
    /// xUnit builds a new instance for each test, so calling Dispose here removes whatever an
    /// earlier test left behind.
    /// </summary>
    public StartupTests() => Dispose();

    public void Dispose()
    {
        // Pooled connections keep the database file open; clearing them first lets the folder be
        // deleted.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(AppPaths.DataDirectory))
            Directory.Delete(AppPaths.DataDirectory, recursive: true);
    }

    /// <summary>App.OnStartup's steps on the database, without the window.</summary>
    private static DatabaseIntegrityGuard.RecoveryResult Start()
    {
        AppPaths.MigrateFromLegacyLocationIfNeeded(Path.Combine(AppContext.BaseDirectory, "winescore.sqlite"));
        // Recovery runs before EF opens the file, so a damaged database is set aside before
        // Migrate touches it.
        var recovery = DatabaseIntegrityGuard.RecoverIfCorrupted();
        using (var context = Factory.CreateDbContext())
        {
            context.Database.Migrate();
            context.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
        }

        // Seeding runs only while the lookups are empty, so a second start leaves rows the user
        // added alone.
        if (LookupSeeder.IsUnseeded(AppPaths.DatabasePath))
            LookupSeeder.SeedFromBundledSnapshot(AppPaths.DatabasePath, Path.Combine(AppContext.BaseDirectory, "SeedData", "winescore.seed.sqlite"));
        return recovery;
    }

    [Fact]
    public async Task FirstStartSeedsTheLookupsAndASecondStartKeepsThem()
    {
        Assert.False(Start().Recovered);

        await using (var db = Factory.CreateDbContext())
        {
            Assert.Equal(["Bílé", "Červené", "Rosé", "Klaret", "Oranžové"], await db.WineTypes.OrderBy(t => t.Id).Select(t => t.Name).ToListAsync());
            Assert.Contains(await db.GrapeVarieties.Include(v => v.WineType).ToListAsync(), v => v.Abbreviation == "RR" && v.WineType!.Name == "Bílé");
            Assert.Contains("-", await db.WinePredicates.Select(p => p.Name).ToListAsync());
            Assert.Equal(4, await db.ResidualSugars.CountAsync());
            // A custom variety proves that the second Start neither reseeds over nor drops user
            // data.
            db.GrapeVarieties.Add(new() { Name = "Vlastní", Abbreviation = "VL", WineTypeId = 2 });
            await db.SaveChangesAsync();
        }

        Assert.False(Start().Recovered);
        await using (var db = Factory.CreateDbContext())
            Assert.True(await db.GrapeVarieties.AnyAsync(v => v.Abbreviation == "VL"));
    }

    [Fact]
    public async Task BackupServiceWritesAUsableCopyAndADamagedDatabaseComesBackFromTheNewestGoodOne()
    {
        Start();
        await using (var db = Factory.CreateDbContext())
        {
            db.Winemakers.Add(new() { Name = "Jan Novák" });
            await db.SaveChangesAsync();
        }

        // The service backs up every five minutes; its run is called here directly.
        var run = typeof(DatabaseBackupService).GetMethod("RunAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        using (var service = new DatabaseBackupService(Factory))
        {
            await (Task)run.Invoke(service, null)!;
            // Names have one-second resolution: the first copy gets an older one, so the next run adds a second.
            File.Move(Assert.Single(Directory.GetFiles(AppPaths.BackupDirectory, "winescore_*.sqlite")),
                Path.Combine(AppPaths.BackupDirectory, "winescore_20000101_000000.sqlite"));
            // A change after the first backup lands in the -wal file; the next run backs it up too.
            await using (var db = Factory.CreateDbContext())
            {
                db.Winemakers.Add(new() { Name = "Petr Svoboda" });
                await db.SaveChangesAsync();
            }
            await (Task)run.Invoke(service, null)!;
        }
        var backups = Directory.GetFiles(AppPaths.BackupDirectory, "winescore_*.sqlite");
        Assert.Equal(2, backups.Length);
        // The names carry a sortable timestamp, so the string maximum is the second run's copy,
        // not the one renamed to 2000.
        var backup = backups.Max()!;
        var newer = Path.Combine(AppPaths.BackupDirectory, "winescore_29991231_235959.sqlite");
        // A newer-named file that is not a database must be passed over for the newest copy that
        // opens.
        File.WriteAllText(newer, "not a database");

        SqliteConnection.ClearAllPools();
        // First the pools are cleared so the write is not blocked. Then 8 KiB of zero bytes
        // replace the database, which lacks the SQLite header.
        File.WriteAllBytes(AppPaths.DatabasePath, new byte[8192]);
        var recovery = Start();

        Assert.True(recovery.Recovered);
        Assert.Equal(Path.GetFileNameWithoutExtension(backup), recovery.BackupUsedLabel);
        Assert.Equal(AppPaths.DatabasePath + ".bad", recovery.BadFilePath);
        Assert.True(File.Exists(recovery.BadFilePath));
        await using (var db = Factory.CreateDbContext())
            Assert.Equal(["Jan Novák", "Petr Svoboda"], await db.Winemakers.OrderBy(w => w.Id).Select(w => w.Name).ToListAsync());
    }

    [Fact]
    public void ADamagedDatabaseWithoutBackupIsSetAsideAndStartsEmpty()
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        File.WriteAllText(AppPaths.DatabasePath, "garbage that is not SQLite");
        // With no backup to restore, recovery moves the bad file aside and Start builds a new
        // empty database.
        var recovery = Start();

        Assert.True(recovery.Recovered);
        Assert.Null(recovery.BackupUsedLabel);
        // The set-aside file keeps the original bytes unchanged.
        Assert.Equal("garbage that is not SQLite", File.ReadAllText(recovery.BadFilePath!));
        // The new database was migrated and seeded in the same Start.
        Assert.False(LookupSeeder.IsUnseeded(AppPaths.DatabasePath));
    }

    private sealed class LiveDbFactory : IDbContextFactory<WineScoreDbContext>
    {
        /// <summary>
        /// This resolves the path on each call rather than caching it, so it follows the folder set
        /// by the module initializer.
        /// </summary>
        public WineScoreDbContext CreateDbContext() =>
            new(new DbContextOptionsBuilder<WineScoreDbContext>().UseSqlite($"Data Source={AppPaths.DatabasePath}").Options);
    }
}
