/*
 * Checks the main data database with SQLite's integrity_check and, when it fails, moves the
 * damaged file and its -wal and -shm companions aside under a .bad name. It then copies in the
 * newest backup that passes the same check. The result reports whether anything was moved, which
 * backup label was used, and where the damaged files went.
 */
using Microsoft.Data.Sqlite;

namespace WineScore.App.Services;

/// <summary>
/// Detects and recovers from a corrupted main data database: the damaged files are
/// moved aside as ".bad" and the newest healthy backup, if any, is copied into place.
/// </summary>
public static class DatabaseIntegrityGuard
{
    public readonly record struct RecoveryResult(bool Recovered, string? BackupUsedLabel, string? BadFilePath);

    private static readonly RecoveryResult NotRecovered = new(false, null, null);

    public static RecoveryResult RecoverIfCorrupted()
    {
        // A missing database is not treated as corruption, so a fresh install returns
        // NotRecovered.
        if (!File.Exists(AppPaths.DatabasePath) || IsHealthy(AppPaths.DatabasePath))
        {
            return NotRecovered;
        }

        // Release Microsoft.Data.Sqlite's cached file handles so the .bad rename below
        // isn't blocked.
        SqliteConnection.ClearAllPools();

        var badPath = AppPaths.DatabasePath + ".bad";
        if (File.Exists(badPath))
        {
            // A .bad left by an earlier recovery is kept: File.Move without overwrite would throw
            // on that name, so a timestamped name is used instead.
            badPath = $"{AppPaths.DatabasePath}.{DateTime.Now:yyyyMMdd_HHmmss}.bad";
        }

        // The empty suffix moves the main file itself; the -wal and -shm files follow under the
        // same base name so the damaged set stays together.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var src = AppPaths.DatabasePath + suffix;
            if (File.Exists(src))
            {
                File.Move(src, badPath + suffix);
            }
        }

        var backup = FindNewestHealthyBackup();
        if (backup is null)
        {
            // Recovered with a null label means the damaged files were moved aside but no backup
            // replaced them.
            return new RecoveryResult(true, null, badPath);
        }

        File.Copy(backup.Value.Path, AppPaths.DatabasePath, overwrite: true);
        return new RecoveryResult(true, backup.Value.Label, badPath);
    }

    private static (string Path, string Label)? FindNewestHealthyBackup()
    {
        if (!Directory.Exists(AppPaths.BackupDirectory))
        {
            return null;
        }

        // Backup names share one directory and prefix, so their timestamp makes the descending
        // text order newest first.
        foreach (var file in Directory.GetFiles(AppPaths.BackupDirectory, "winescore_*.sqlite")
            .OrderByDescending(f => f))
        {
            if (IsHealthy(file))
            {
                return (file, Path.GetFileNameWithoutExtension(file));
            }
        }

        return null;
    }

    private static bool IsHealthy(string path)
    {
        try
        {
            using var connection = new SqliteConnection($"Data Source={path}");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check;";
            using var reader = command.ExecuteReader();
            // integrity_check yields a single "ok" row when it finds no problems; any other row,
            // no row, or an exception counts as unhealthy.
            return reader.Read() && reader.GetString(0) == "ok";
        }
        catch
        {
            return false;
        }
    }
}
