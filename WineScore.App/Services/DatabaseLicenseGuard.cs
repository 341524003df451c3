using Microsoft.Data.Sqlite;

namespace WineScore.App.Services;

/// <summary>
/// Reads, clears and restores the registration status stored in a data database file.
/// </summary>
public static class DatabaseLicenseGuard
{
    /// <summary>Clears registration status from a copied database.</summary>
    public static void StripLicense(string path)
    {
        // Not pooled: closing the connection writes the change from the -wal file into the file
        // itself, which is what is handed over.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        // No WHERE clause: every organizer row loses its registration.
        command.CommandText = "UPDATE Organizers SET IsRegistered = 0, LicenseCode = NULL, LicenseMunicipalityText = NULL;";
        command.ExecuteNonQuery();
    }

    public static string? ReadRegisteredLicenseCode(string path)
    {
        using var connection = new SqliteConnection($"Data Source={path}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT LicenseCode FROM Organizers WHERE IsRegistered = 1 AND LicenseCode IS NOT NULL LIMIT 1;";
        // ExecuteScalar gives null when no row matches, so null means unregistered.
        return command.ExecuteScalar() as string;
    }

    public static void RestoreLicense(string path, string licenseCode)
    {
        using var connection = new SqliteConnection($"Data Source={path}");
        connection.Open();
        using (var check = connection.CreateCommand())
        {
            check.CommandText = "SELECT COUNT(*) FROM Organizers;";
            // An empty table gets one row with a blank name so the code has somewhere to live; an
            // UPDATE alone would change nothing.
            if ((long)(check.ExecuteScalar() ?? 0L) == 0)
            {
                using var insert = connection.CreateCommand();
                insert.CommandText = "INSERT INTO Organizers (Name, IsRegistered, LicenseCode) VALUES ('', 1, $license);";
                insert.Parameters.AddWithValue("$license", licenseCode);
                insert.ExecuteNonQuery();
                return;
            }
        }

        using var command = connection.CreateCommand();
        // Applies to every organizer row, mirroring StripLicense; LicenseMunicipalityText stays as
        // it was.
        command.CommandText = "UPDATE Organizers SET IsRegistered = 1, LicenseCode = $license;";
        command.Parameters.AddWithValue("$license", licenseCode);
        command.ExecuteNonQuery();
    }
}
