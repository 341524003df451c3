/*
 * Fixes per-user locations for the data folder, the SQLite database and the backup folder under
 * local application data, and moves an older database into place once.
 */
namespace WineScore.App.Services;

public static class AppPaths
{
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WineScore");

    /// <summary>
    /// Static initializers run in textual order, so DataDirectory must stay declared above this
    /// property and above BackupDirectory.
    /// </summary>
    public static string DatabasePath { get; } =
        Path.Combine(DataDirectory, "winescore.sqlite");

    /// <summary>
    /// Jednorázově přesune databázi (včetně souborů SQLite -wal a -shm) z dřívějšího umístění,
    /// pokud v novém umístění ještě není.
    /// </summary>
    public static void MigrateFromLegacyLocationIfNeeded(string legacyDatabasePath)
    {
        Directory.CreateDirectory(DataDirectory);
        if (File.Exists(DatabasePath))
        {
            return;
        }

        // Comparing full paths without regard to case stops a legacy path that already names the
        // new file from being moved onto itself.
        if (string.Equals(Path.GetFullPath(legacyDatabasePath), Path.GetFullPath(DatabasePath), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!File.Exists(legacyDatabasePath))
        {
            return;
        }

        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var source = legacyDatabasePath + suffix;
            if (File.Exists(source))
            {
                File.Move(source, DatabasePath + suffix);
            }
        }
    }

    public static string BackupDirectory { get; } =
        Path.Combine(DataDirectory, "AutoBackups");
}
