/*
 * Fills a live SQLite database's lookup tables from a seed database through raw ADO.NET
 * connections. IsUnseeded treats the database as empty when GrapeVarieties, WinePredicates and
 * Municipalities together hold no rows. SeedFromBundledSnapshot copies four tables, clearing each
 * destination table and inserting the source rows with their original Id values.
 */
using Microsoft.Data.Sqlite;

namespace WineScore.App.Services;

/// <summary>
/// Seeds a new event's live database with the read-only lookup tables (wine types, grape
/// varieties, wine predicates, municipalities) from a snapshot of the seed database bundled with
/// the app. Existing rows in those tables are replaced.
/// </summary>
public static class LookupSeeder
{
    public static bool IsUnseeded(string liveDbPath)
    {
        using var connection = new SqliteConnection($"Data Source={liveDbPath}");
        connection.Open();
        using var command = connection.CreateCommand();
        // WineTypes is not counted, so a database holding only wine types still reports as
        // unseeded. One row in any of the three counted tables makes it seeded.
        command.CommandText = "SELECT (SELECT COUNT(*) FROM GrapeVarieties) + (SELECT COUNT(*) FROM WinePredicates) + (SELECT COUNT(*) FROM Municipalities);";
        // SQLite returns the summed counts as an integer read as long, which the cast relies on.
        var total = (long)(command.ExecuteScalar() ?? 0L);
        return total == 0;
    }

    public static void SeedFromBundledSnapshot(string liveDbPath, string seedDbPath)
    {
        using var source = new SqliteConnection($"Data Source={seedDbPath};Mode=ReadOnly");
        source.Open();
        using var destination = new SqliteConnection($"Data Source={liveDbPath}");
        destination.Open();

        // WineTypes is copied before GrapeVarieties, whose rows carry a WineTypeId.
        CopyTable(source, destination, "WineTypes", "Id, Name");
        CopyTable(source, destination, "GrapeVarieties", "Id, Abbreviation, Name, WineTypeId");
        CopyTable(source, destination, "WinePredicates", "Id, Name");
        CopyTable(source, destination, "Municipalities", "Id, Name, PostalCode");
    }

    private static void CopyTable(SqliteConnection source, SqliteConnection destination, string table, string columns)
    {
        using (var destDelete = destination.CreateCommand())
        {
            destDelete.CommandText = $"DELETE FROM {table};";
            destDelete.ExecuteNonQuery();
        }

        // For example, "Id, Name" becomes ["Id", "Name"], producing VALUES ($Id,$Name). The
        // reader's ordinals match this order because the SELECT uses the same column string.
        var columnList = columns.Split(',').Select(c => c.Trim()).ToArray();

        using var select = source.CreateCommand();
        select.CommandText = $"SELECT {columns} FROM {table};";
        using var reader = select.ExecuteReader();

        while (reader.Read())
        {
            using var insert = destination.CreateCommand();
            insert.CommandText = $"INSERT INTO {table} ({columns}) VALUES ({string.Join(",", columnList.Select(c => "$" + c))});";
            for (var i = 0; i < columnList.Length; i++)
            {
                // SQL NULL in the source stays NULL in the destination.
                insert.Parameters.AddWithValue("$" + columnList[i], reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i));
            }

            insert.ExecuteNonQuery();
        }
    }
}
