using Microsoft.EntityFrameworkCore;
using WineScore.Data;

namespace WineScore.App.Services;

/// <summary>
/// Creates a rolling timestamped copy of the data database while the app runs.
/// Without this, data corruption would have no same-session recovery source —
/// startup recovery only helps on the *next* launch, after the loss already happened.
/// </summary>
public sealed class DatabaseBackupService : IDisposable
{
    /// <summary>
    /// Copies are named by a sortable timestamp, so ordering file names descending puts the newest
    /// first; only that many are kept.
    /// </summary>
    private const int MaxBackups = 3;
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    private readonly IDbContextFactory<WineScoreDbContext> _dbContextFactory;
    private readonly Timer _timer;
    private readonly SemaphoreSlim _runLock = new(1, 1);
    private DateTime _lastBackedUpWriteTimeUtc = DateTime.MinValue;

    public DatabaseBackupService(IDbContextFactory<WineScoreDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
        // The timer callback discards the task; RunAsync catches every exception itself, so
        // nothing escapes unobserved.
        _timer = new Timer(_ => _ = RunAsync(), null, Interval, Interval);
    }

    private async Task RunAsync()
    {
        // A zero timeout makes an overlapping tick return at once instead of queueing behind a
        // slow copy.
        if (!await _runLock.WaitAsync(0))
        {
            return; // previous run is still going
        }

        try
        {
            if (!File.Exists(AppPaths.DatabasePath))
            {
                return;
            }

            // Merge any committed data in the WAL file into the main file before comparing and
            // copying: until then the changes live only in the -wal file.
            var db = await _dbContextFactory.CreateDbContextAsync();
            // TRUNCATE also empties the -wal file, so copying the main file alone captures every
            // committed change.
            try { await db.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE);"); }
            finally { await db.DisposeAsync(); }

            // Skip when nothing changed since the last backup.
            if (File.GetLastWriteTimeUtc(AppPaths.DatabasePath) <= _lastBackedUpWriteTimeUtc)
            {
                return;
            }

            Directory.CreateDirectory(AppPaths.BackupDirectory);
            // Names have one-second resolution; two copies in the same second overwrite each other
            // rather than failing.
            var destination = Path.Combine(AppPaths.BackupDirectory, $"winescore_{DateTime.Now:yyyyMMdd_HHmmss}.sqlite");
            File.Copy(AppPaths.DatabasePath, destination, overwrite: true);
            // Read after the checkpoint and copy so the checkpoint's own write does not trigger
            // another backup next tick.
            _lastBackedUpWriteTimeUtc = File.GetLastWriteTimeUtc(AppPaths.DatabasePath);

            // Rolling retention: drop the oldest copies beyond MaxBackups.
            foreach (var stale in Directory.GetFiles(AppPaths.BackupDirectory, "winescore_*.sqlite")
                .OrderByDescending(f => f)
                .Skip(MaxBackups))
            {
                // Deleting only past the third newest means a failure here still leaves at least
                // the fresh copy.
                File.Delete(stale);
            }
        }
        catch
        {
            // A failed background backup must never disturb the running app.
        }
        finally
        {
            _runLock.Release();
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _runLock.Dispose();
    }
}
