/*
 * Copies winemakers, degustators and notes from a folder of legacy Paradox tables into a new
 * SQLite database built with WineScoreDbContext migrations. RunAsync deletes any file at the
 * output path, migrates a new schema and loads the Obce.DB code-to-name map. It then runs each
 * enabled importer in turn; each opens its own context from the same options and saves once at the
 * end. Importers skip empty and case-insensitively repeated values and report counts through a
 * callback, which also collects the messages into the returned summary. AnalyzeAsync does a full
 * run into a throwaway temp file so the counts can be previewed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using WineScore.Data;
using WineScore.Data.Entities;
using WineScore.Paradox;

namespace WineScore.LegacyImport
{
    public static class LegacyImportService
    {
        /// <summary>
        /// Enables all three importers and writes to a uniquely named temp file, so only the
        /// summary survives. The finally block removes the file whether the run succeeds or throws.
        /// </summary>
        public static async Task<LegacyImportSummary> AnalyzeAsync(string folderPath, Action<string>? log = null)
        {
            // The "N" format gives 32 hex digits with no hyphens, so two analyses never share a
            // file.
            string tempPath = Path.Combine(Path.GetTempPath(), $"winescore_legacyimport_analyza_{Guid.NewGuid():N}.sqlite");
            try
            {
                LegacyImportOptions options = new(folderPath, tempPath, ImportWinemakers: true, ImportDegustators: true, ImportNotes: true);
                return await RunAsync(options, log);
            }
            finally
            {
                // If RunAsync throws, its own pool clearing is never reached, so pools are cleared
                // here before File.Delete touches the file.
                SqliteConnection.ClearAllPools();
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        public static async Task<LegacyImportSummary> RunAsync(LegacyImportOptions options, Action<string>? log = null)
        {
            // Every message goes into this list for the summary and is also forwarded to the
            // optional caller callback.
            List<string> messages = [];
            void Log(string message)
            {
                messages.Add(message);
                log?.Invoke(message);
            }

            // Removing an existing file means the migration always starts from an empty database;
            // whatever was at that path is lost.
            if (File.Exists(options.OutputSqlitePath))
            {
                File.Delete(options.OutputSqlitePath);
            }

            DbContextOptions<WineScoreDbContext> dbOptions = new DbContextOptionsBuilder<WineScoreDbContext>()
                .UseSqlite($"Data Source={options.OutputSqlitePath}")
                .Options;

            // This context exists only to apply migrations and is disposed before any importer
            // opens its own.
            await using (WineScoreDbContext db = new(dbOptions))
            {
                await db.Database.MigrateAsync();
            }

            // The map is read even when winemakers are not imported. A missing Obce.DB yields an
            // empty map, and every winemaker then gets no municipality.
            Dictionary<string, string> municipalityNameByLegacyCode = ReadObceDecoder(options.BdeFolderPath, Log);

            int winemakersImported = 0;
            int winemakersSkipped = 0;
            // Winemakers run before degustators, so municipalities created here are already saved
            // and are found by the database lookup in ResolveOrCreateMunicipalityAsync instead of
            // being inserted again.
            if (options.ImportWinemakers)
            {
                (winemakersImported, winemakersSkipped) = await ImportWinemakersAsync(
                    options.BdeFolderPath, dbOptions, municipalityNameByLegacyCode, Log);
            }

            int degustatorsImported = 0;
            int degustatorsSkipped = 0;
            if (options.ImportDegustators)
            {
                (degustatorsImported, degustatorsSkipped) = await ImportDegustatorsAsync(
                    options.BdeFolderPath, dbOptions, Log);
            }

            int notesImported = 0;
            int notesSkipped = 0;
            if (options.ImportNotes)
            {
                (notesImported, notesSkipped) = await ImportNotesAsync(
                    options.BdeFolderPath, dbOptions, Log);
            }

            // A pooled connection would keep the output file open, and a later run to the same
            // path would get it back; clearing the pools closes it once the output is written.
            SqliteConnection.ClearAllPools();

            return new LegacyImportSummary(
                winemakersImported, winemakersSkipped,
                degustatorsImported, degustatorsSkipped,
                notesImported, notesSkipped,
                messages);
        }

        /// <summary>
        /// Keys are compared ordinally and case-sensitively. A code that appears twice keeps the
        /// name from its last record, and rows with an empty code or name are ignored.
        /// </summary>
        private static Dictionary<string, string> ReadObceDecoder(string folderPath, Action<string> report)
        {
            // Obce.DB maps the Dodavatel.DB "Obec" code to a municipality name. The municipalities
            // themselves are not imported from the BDE.
            Dictionary<string, string> result = new(StringComparer.Ordinal);
            string obcePath = Path.Combine(folderPath, "Obce.DB");
            // A missing file is silent: no report message is produced, only an empty map.
            if (!File.Exists(obcePath))
            {
                return result;
            }

            using ParadoxTable table = ParadoxTable.Open(obcePath);
            foreach (ParadoxRecord record in table.Records)
            {
                string? code = record.GetString("Obec")?.Trim();
                string? name = record.GetString("Nazev")?.Trim();
                if (!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(name))
                {
                    result[code] = name;
                }
            }

            report($"Obce.DB: načteno {result.Count} obcí (jen pro rozlišení kódu Obec u Dodavatele - samotné obce se z BDE neimportují).");
            return result;
        }

        /// <summary>
        /// Imports one Winemaker per distinct non-empty Jmeno. The legacy Obec code is translated
        /// through the decoder map into a municipality row.
        /// </summary>
        private static async Task<(int Imported, int Skipped)> ImportWinemakersAsync(
            string folderPath, DbContextOptions<WineScoreDbContext> dbOptions, Dictionary<string, string> municipalityNameByLegacyCode, Action<string> report)
        {
            string path = Path.Combine(folderPath, "Dodavatel.DB");
            if (!File.Exists(path))
            {
                report("Dodavatel.DB nenalezen - dodavatelé se nenaimportovali.");
                return (0, 0);
            }

            await using WineScoreDbContext db = new(dbOptions);

            // Names are trimmed before this check, so "Novák " and "NOVÁK" count as one; the first
            // record wins and later ones add to skippedDuplicateName.
            HashSet<string> seenNames = new(StringComparer.OrdinalIgnoreCase);
            // This cache is local to one importer call; degustators build their own.
            Dictionary<string, int> municipalityIdByName = new(StringComparer.OrdinalIgnoreCase);

            int imported = 0;
            int skippedEmptyName = 0;
            int skippedDuplicateName = 0;

            using (ParadoxTable table = ParadoxTable.Open(path))
            {
                foreach (ParadoxRecord record in table.Records)
                {
                    string? name = record.GetString("Jmeno")?.Trim();
                    if (string.IsNullOrEmpty(name))
                    {
                        skippedEmptyName++;
                        continue;
                    }

                    if (!seenNames.Add(name))
                    {
                        skippedDuplicateName++;
                        continue;
                    }

                    int? municipalityId = null;
                    string? legacyMunicipalityCode = record.GetString("Obec")?.Trim();
                    // A code that is missing from the map is not an error; the winemaker is simply
                    // stored without a municipality.
                    if (!string.IsNullOrEmpty(legacyMunicipalityCode) && municipalityNameByLegacyCode.TryGetValue(legacyMunicipalityCode, out string? municipalityName))
                    {
                        // Creating a municipality calls SaveChangesAsync on this same context,
                        // which also writes every winemaker added so far.
                        municipalityId = await ResolveOrCreateMunicipalityAsync(db, municipalityIdByName, municipalityName, postalCode: null);
                    }

                    // Optional fields that are null or whitespace become null; anything else is
                    // stored trimmed.
                    db.Winemakers.Add(new Winemaker
                    {
                        Name = name,
                        Address = string.IsNullOrWhiteSpace(record.GetString("Adresa")) ? null : record.GetString("Adresa")!.Trim(),
                        MunicipalityId = municipalityId,
                        Phone = string.IsNullOrWhiteSpace(record.GetString("Telefon")) ? null : record.GetString("Telefon")!.Trim(),
                        Email = string.IsNullOrWhiteSpace(record.GetString("E-mail")) ? null : record.GetString("E-mail")!.Trim()
                    });
                    imported++;
                }
            }

            // Writes the winemakers still pending since the last municipality save.
            await db.SaveChangesAsync();

            // Example: 10 records, 2 with a blank name and 1 repeat give imported 7 and skipped 3.
            int skipped = skippedEmptyName + skippedDuplicateName;
            report($"Dodavatel.DB: naimportováno {imported} dodavatelů, přeskočeno {skipped} (prázdné jméno: {skippedEmptyName}, duplicitní jméno: {skippedDuplicateName}).");
            return (imported, skipped);
        }

        /// <summary>
        /// Same skip rules as the winemaker import. Here Obec holds a municipality name directly,
        /// not a code, so no decoder map is used.
        /// </summary>
        private static async Task<(int Imported, int Skipped)> ImportDegustatorsAsync(
            string folderPath, DbContextOptions<WineScoreDbContext> dbOptions, Action<string> report)
        {
            string path = Path.Combine(folderPath, "Degustator.DB");
            if (!File.Exists(path))
            {
                report("Degustator.DB nenalezen - hodnotitelé se nenaimportovali.");
                return (0, 0);
            }

            await using WineScoreDbContext db = new(dbOptions);

            HashSet<string> seenNames = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> municipalityIdByName = new(StringComparer.OrdinalIgnoreCase);

            int imported = 0;
            int skippedEmptyName = 0;
            int skippedDuplicateName = 0;

            using (ParadoxTable table = ParadoxTable.Open(path))
            {
                foreach (ParadoxRecord record in table.Records)
                {
                    string? name = record.GetString("Jmeno")?.Trim();
                    if (string.IsNullOrEmpty(name))
                    {
                        skippedEmptyName++;
                        continue;
                    }

                    if (!seenNames.Add(name))
                    {
                        skippedDuplicateName++;
                        continue;
                    }

                    int? municipalityId = null;
                    string? municipalityName = record.GetString("Obec")?.Trim();
                    if (!string.IsNullOrEmpty(municipalityName))
                    {
                        // PSC only matters when a new municipality is created. An existing one,
                        // including one made by the winemaker import without a postal code, keeps
                        // its stored value.
                        string? postalCode = record.GetString("PSC")?.Trim();
                        municipalityId = await ResolveOrCreateMunicipalityAsync(db, municipalityIdByName, municipalityName, string.IsNullOrEmpty(postalCode) ? null : postalCode);
                    }

                    db.Degustators.Add(new Degustator
                    {
                        Name = name,
                        MunicipalityId = municipalityId
                    });
                    imported++;
                }
            }

            await db.SaveChangesAsync();

            int skipped = skippedEmptyName + skippedDuplicateName;
            report($"Degustator.DB: naimportováno {imported} hodnotitelů, přeskočeno {skipped} (prázdné jméno: {skippedEmptyName}, duplicitní jméno: {skippedDuplicateName}).");
            return (imported, skipped);
        }

        /// <summary>
        /// Each distinct non-empty Poznamka value becomes one Note.
        /// </summary>
        private static async Task<(int Imported, int Skipped)> ImportNotesAsync(
            string folderPath, DbContextOptions<WineScoreDbContext> dbOptions, Action<string> report)
        {
            string path = Path.Combine(folderPath, "Vzorky.DB");
            if (!File.Exists(path))
            {
                report("Vzorky.DB nenalezen - poznámky se nenaimportovaly.");
                return (0, 0);
            }

            using ParadoxTable noteTable = ParadoxTable.Open(path);
            // When the column is absent, the report lists the fields that were found so the export
            // can be checked.
            if (!noteTable.HasField("Poznamka"))
            {
                report($"Vzorky.DB nemá pole Poznamka - poznámky se nenaimportovaly. Nalezená pole: {string.Join(", ", noteTable.FieldNames)}.");
                return (0, 0);
            }

            await using WineScoreDbContext db = new(dbOptions);

            // Duplicates are matched on trimmed text ignoring case, so differently cased copies of
            // a note produce one row.
            HashSet<string> seenValues = new(StringComparer.OrdinalIgnoreCase);
            int imported = 0;
            int skippedEmpty = 0;
            int skippedDuplicate = 0;

            foreach (ParadoxRecord record in noteTable.Records)
            {
                string? value = record.GetString("Poznamka")?.Trim();
                if (string.IsNullOrEmpty(value))
                {
                    skippedEmpty++;
                    continue;
                }

                if (!seenValues.Add(value))
                {
                    skippedDuplicate++;
                    continue;
                }

                db.Notes.Add(new Note { Text = value });
                imported++;
            }

            await db.SaveChangesAsync();

            int skipped = skippedEmpty + skippedDuplicate;
            report($"Vzorky.DB (pole Poznamka): naimportováno {imported} poznámek, přeskočeno {skipped} (prázdné: {skippedEmpty}, duplicitní: {skippedDuplicate}).");
            return (imported, skipped);
        }

        /// <summary>
        /// Returns a municipality Id by name. It checks the per-import cache first, then an
        /// existing row in the database, and otherwise inserts a new row.
        /// </summary>
        private static async Task<int> ResolveOrCreateMunicipalityAsync(WineScoreDbContext db, Dictionary<string, int> cache, string name, string? postalCode)
        {
            if (cache.TryGetValue(name, out int cachedId))
            {
                return cachedId;
            }

            // The equality is evaluated by the database query, not by the cache comparer, so its
            // case handling follows SQLite.
            Municipality? existing = await db.Municipalities.FirstOrDefaultAsync(m => m.Name == name);
            if (existing is not null)
            {
                cache[name] = existing.Id;
                return existing.Id;
            }

            Municipality municipality = new()
            {
                Name = name,
                PostalCode = postalCode
            };

            db.Municipalities.Add(municipality);
            // Saving immediately fills in the generated Id that the caller needs as a foreign key,
            // and also flushes any other pending entities on the context.
            await db.SaveChangesAsync();

            cache[name] = municipality.Id;
            return municipality.Id;
        }
    }
}
