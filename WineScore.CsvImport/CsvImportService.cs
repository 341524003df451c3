using WineScore.Data;
using WineScore.Data.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace WineScore.CsvImport;

/// <summary>
/// Import dodavatelů, hodnotitelů a poznámek ze zdrojové tabulky do SQLite.
/// </summary>
public static class CsvImportService
{
    /// <summary>
    /// Zanalyzuje mapování bez zápisu do běžné databáze.
    /// </summary>
    /// <param name="kind">Typ importovaných záznamů.</param>
    /// <param name="source">Zdrojová tabulka.</param>
    /// <param name="mappings">Mapování sloupců zdroje na cílová pole.</param>
    /// <param name="log">Volitelný callback pro průběžné zprávy.</param>
    /// <returns>Předpokládaný výsledek importu bez finálního uložení.</returns>
    public static async Task<CsvImportSummary> AnalyzeAsync(
        ImportKind kind,
        SourceTable source,
        IReadOnlyList<ColumnMapping> mappings,
        Action<string>? log = null)
    {
        // Each analysis gets a unique temp file, so parallel or repeated dry runs never share a
        // database, and the real output path is never touched.
        string tempPath = Path.Combine(Path.GetTempPath(), $"winescore_csvimport_analyza_{Guid.NewGuid():N}.sqlite");
        try
        {
            CsvImportOptions options = new(kind, source, mappings, tempPath);
            // The dry run executes the full import, including migrations and inserts, so its
            // counts match a real run exactly; only the file is thrown away afterwards.
            return await RunAsync(options, log);
        }
        finally
        {
            // Připojení v poolu drží soubor otevřený; ClearAllPools je zavře, aby šel
            // dočasný soubor smazat.
            SqliteConnection.ClearAllPools();
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    /// <summary>
    /// Spustí import do nového souboru .wsimport.
    /// </summary>
    /// <param name="options">Parametry importu.</param>
    /// <param name="log">Volitelný callback pro průběžné zprávy.</param>
    public static async Task<CsvImportSummary> RunAsync(
        CsvImportOptions options,
        Action<string>? log = null)
    {
        List<string> messages = [];

        // The output is always a fresh database; an existing file at the path is deleted, not
        // merged into.
        if (File.Exists(options.OutputSqlitePath))
        {
            File.Delete(options.OutputSqlitePath);
        }

        DbContextOptions<WineScoreDbContext> dbOptions = new DbContextOptionsBuilder<WineScoreDbContext>()
            .UseSqlite($"Data Source={options.OutputSqlitePath}")
            .Options;

        // Schéma vytvoří migrace, takže nový soubor .wsimport dostane správnou strukturu.
        await using (WineScoreDbContext db = new(dbOptions))
        {
            await db.Database.MigrateAsync();
        }

        // Zápisový kontext zůstává otevřený po celý import. await using uvolní kontext
        // i při výjimce; připojení v poolu po dokončeném importu zavře ClearAllPools níže.
        await using WineScoreDbContext writeDb = new(dbOptions);

        // Municipality ids cached per run; the lookup is case-insensitive, so "Brno" and "brno"
        // resolve to the same row.
        Dictionary<string, int> municipalityIdByName = new(StringComparer.OrdinalIgnoreCase);

        // Duplicita se posuzuje podle jména bez ohledu na velikost písmen.
        HashSet<string> seenNames = new(StringComparer.OrdinalIgnoreCase);

        int imported = 0;
        int skippedEmptyName = 0;
        int skippedDuplicateName = 0;
        // Starts at 1 and is incremented before use, so the first data row reports as 2, matching
        // the spreadsheet row under the header.
        int sourceRowNumber = 1;

        foreach (string[] row in options.Source.Rows)
        {
            sourceRowNumber++;
            // Note rows carry their text in the Name field, so an empty name means missing text.
            string emptyNameReason = options.Kind == ImportKind.Note
                ? "chybí text"
                : "chybí jméno";
            string? nameRaw = GetValue(row, options.Mappings, ImportFields.Name);
            string name = (nameRaw ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(name))
            {
                skippedEmptyName++;
                AddMessage(messages, $"  Řádek {sourceRowNumber}: přeskočeno - {emptyNameReason} ({string.Join(" | ", row)}).", log);
                continue;
            }

            // Only the first occurrence of a name is imported; later ones are counted as
            // duplicates even if their other columns differ.
            if (!seenNames.Add(name))
            {
                skippedDuplicateName++;
                AddMessage(messages, $"  Řádek {sourceRowNumber}: přeskočeno - „{name}“ je v souboru víckrát.", log);
                continue;
            }

            if (options.Kind == ImportKind.Winemaker)
            {
                int? municipalityId = null;
                string? municipalityName = GetValue(row, options.Mappings, ImportFields.Municipality)?.Trim();
                if (!string.IsNullOrEmpty(municipalityName))
                {
                    // This call may save to the database mid-loop, so municipalities are committed
                    // before the winemakers and tasters that reference them.
                    municipalityId = await ResolveOrCreateMunicipalityAsync(writeDb, municipalityIdByName, municipalityName);
                }

                writeDb.Winemakers.Add(new Winemaker
                {
                    Name = name,
                    Address = NullIfEmpty(GetValue(row, options.Mappings, ImportFields.Address)),
                    MunicipalityId = municipalityId,
                    Phone = NullIfEmpty(GetValue(row, options.Mappings, ImportFields.Phone)),
                    Email = NullIfEmpty(GetValue(row, options.Mappings, ImportFields.Email)),
                    Note = NullIfEmpty(GetValue(row, options.Mappings, ImportFields.Note)),
                });
            }
            else if (options.Kind == ImportKind.Degustator)
            {
                int? municipalityId = null;
                string? municipalityName = GetValue(row, options.Mappings, ImportFields.Municipality)?.Trim();
                if (!string.IsNullOrEmpty(municipalityName))
                {
                    municipalityId = await ResolveOrCreateMunicipalityAsync(writeDb, municipalityIdByName, municipalityName);
                }

                writeDb.Degustators.Add(new Degustator
                {
                    Name = name,
                    MunicipalityId = municipalityId,
                    Preference = ParsePreference(GetValue(row, options.Mappings, ImportFields.Preference)),
                    ExperienceLevel = ParseExperienceLevel(GetValue(row, options.Mappings, ImportFields.ExperienceLevel)),
                });
            }
            else
            {
                // Notes have no municipality or other fields; the mapped Name column is the note
                // text.
                writeDb.Notes.Add(new Note { Text = name });
            }

            // Counts rows queued for insert; they are only written by the single SaveChangesAsync
            // after the loop.
            imported++;
        }

        await writeDb.SaveChangesAsync();
        // Připojení v poolu by soubor drželo otevřený, takže by další import do stejné cesty
        // dostal staré připojení; proto se pool po zápisu vyprázdní.
        SqliteConnection.ClearAllPools();

        // Example: 10 rows with 2 empty names and 1 repeated name give imported 7, skipped 3.
        int skipped = skippedEmptyName + skippedDuplicateName;

        string label = options.Kind switch
        {
            ImportKind.Winemaker => "Dodavatelé",
            ImportKind.Degustator => "Hodnotitelé",
            _ => "Poznámky",
        };

        AddMessage(
            messages,
            $"{label}: naimportováno {imported}, přeskočeno {skipped} (prázdné: {skippedEmptyName}, duplicitní: {skippedDuplicateName}).",
            log);

        return new CsvImportSummary(imported, skipped, messages);
    }

    /// <summary>
    /// Vrátí hodnotu buňky pro dané <paramref name="destinationKey"/>,
    /// nebo null, pokud pole není namapováno nebo sloupec v řádku chybí.
    /// </summary>
    /// <param name="row">Řádek zdrojové tabulky.</param>
    /// <param name="mappings">Mapování sloupců.</param>
    /// <param name="destinationKey">Klíč cílového pole.</param>
    /// <returns>Hodnota buňky nebo null.</returns>
    private static string? GetValue(
        string[] row,
        IReadOnlyList<ColumnMapping> mappings,
        string destinationKey)
    {
        // Only the first mapping for a key is used if several columns map to the same field.
        ColumnMapping? mapping = mappings.FirstOrDefault(m => m.DestinationKey == destinationKey);
        // A short row missing the mapped column yields null, which downstream treats as an empty
        // cell.
        if (mapping is null || mapping.SourceColumnIndex < 0 || mapping.SourceColumnIndex >= row.Length)
        {
            return null;
        }

        return row[mapping.SourceColumnIndex];
    }

    /// <summary>
    /// Vrátí <paramref name="value"/> oříznuté, nebo null pokud je prázdné/whitespace.
    /// </summary>
    /// <param name="value">Vstupní text.</param>
    /// <returns>Oříznutý text nebo null.</returns>
    private static string? NullIfEmpty(string? value)
    {
        // Whitespace-only cells become null rather than an empty string.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Parsuje preferenci hodnotitele (bílé/červené...).
    /// </summary>
    private static TasterPreference ParsePreference(string? text)
    {
        // Empty or unrecognised input falls back to None.
        if (string.IsNullOrWhiteSpace(text))
        {
            return TasterPreference.None;
        }

        string value = text.Trim().ToLowerInvariant();
        // White is tested first, so text containing both white and red markers resolves to White.
        if (value.Contains("bíl") || value.Contains("bil") || value.Contains("white"))
        {
            return TasterPreference.White;
        }

        if (value.Contains("červ") || value.Contains("cerv") || value.Contains("red"))
        {
            return TasterPreference.Red;
        }

        return TasterPreference.None;
    }

    /// <summary>
    /// Parsuje úroveň zkušeností hodnotitele (1-5).
    /// </summary>
    private static int ParseExperienceLevel(string? text)
    {
        // Anything non-numeric or outside 1–5 becomes 3; for example "7" or "high" give 3, "4"
        // gives 4.
        return int.TryParse(text?.Trim(), out int level) && level is >= 1 and <= 5 ? level : 3;
    }

    /// <summary>
    /// Najde obec podle názvu nebo ji založí.
    /// </summary>
    /// <param name="db">Databázový kontext.</param>
    /// <param name="cache">Cache id obcí podle názvu.</param>
    /// <param name="name">Název obce.</param>
    /// <returns>Id obce.</returns>
    private static async Task<int> ResolveOrCreateMunicipalityAsync(
        WineScoreDbContext db,
        Dictionary<string, int> cache,
        string name)
    {
        if (cache.TryGetValue(name, out int cachedId))
        {
            return cachedId;
        }

        // Checked on the first sight of each name per run; this lookup is exact, while the cache
        // is case-insensitive.
        Municipality? existing = await db.Municipalities.FirstOrDefaultAsync(m => m.Name == name);
        if (existing is not null)
        {
            cache[name] = existing.Id;
            return existing.Id;
        }

        Municipality municipality = new() { Name = name };
        db.Municipalities.Add(municipality);
        // Saving here assigns the generated Id needed by the row being built.
        await db.SaveChangesAsync();
        cache[name] = municipality.Id;
        return municipality.Id;
    }

    /// <summary>
    /// Přidá zprávu do souhrnu a zavolá callback.
    /// </summary>
    /// <param name="messages">Kolekce zpráv souhrnu.</param>
    /// <param name="message">Text zprávy.</param>
    /// <param name="log">Callback pro průběžné zprávy.</param>
    private static void AddMessage(List<string> messages, string message, Action<string>? log)
    {
        messages.Add(message);
        log?.Invoke(message);
    }
}
