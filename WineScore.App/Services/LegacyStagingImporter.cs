/*
 * Copies winemakers, degustators and notes from a staging SQLite file into the live database. Each
 * category runs only when its flag is set, in that fixed order. Each category opens its own
 * staging context from shared read-only options and its own live context from the factory, then
 * loads every staged row. It skips rows whose name or text is already in the live table or
 * appeared earlier in the same run, and saves once at the end. Winemakers and degustators map
 * their staged municipality to a live municipality id through a name cache that lasts for one
 * category, creating the municipality when no live one matches.
 */
using Microsoft.EntityFrameworkCore;

using WineScore.Data;
using WineScore.Data.Entities;

namespace WineScore.App.Services;

/// <summary>
/// Imports winemakers, degustators and notes from a legacy staging SQLite file (opened read-only)
/// into the live event database. Records whose name (or note text) already exists in the live
/// database, compared case-insensitively, are skipped; municipalities are looked up by name and
/// created when missing.
/// </summary>
public static class LegacyStagingImporter
{
    public static async Task<LegacyStagingImportSummary> ImportAsync(
        string stagingSqlitePath,
        IDbContextFactory<WineScoreDbContext> liveDbContextFactory,
        bool importWinemakers,
        bool importDegustators,
        bool importNotes,
        Action<string>? log = null)
    {
        var messages = new List<string>();
        // Each step receives this callback, so its message is both kept for the returned summary
        // and forwarded to the optional log, in the order winemakers, degustators, notes.
        void Report(string message) { messages.Add(message); log?.Invoke(message); }

        // Only options are built here, and each step creates and disposes its own staging context
        // from them.
        var stagingOptions = new DbContextOptionsBuilder<WineScoreDbContext>()
            .UseSqlite($"Data Source={stagingSqlitePath};Mode=ReadOnly")
            .Options;

        // A disabled category contributes (0, 0) to the summary and adds no message.
        var (winemakersImported, winemakersSkipped) = importWinemakers
            ? await ImportWinemakersAsync(stagingOptions, liveDbContextFactory, Report)
            : (0, 0);

        var (degustatorsImported, degustatorsSkipped) = importDegustators
            ? await ImportDegustatorsAsync(stagingOptions, liveDbContextFactory, Report)
            : (0, 0);

        var (notesImported, notesSkipped) = importNotes
            ? await ImportNotesAsync(stagingOptions, liveDbContextFactory, Report)
            : (0, 0);

        return new LegacyStagingImportSummary(
            winemakersImported, winemakersSkipped,
            degustatorsImported, degustatorsSkipped,
            notesImported, notesSkipped,
            messages);
    }

    private static async Task<(int imported, int skipped)> ImportWinemakersAsync(
        DbContextOptions<WineScoreDbContext> stagingOptions,
        IDbContextFactory<WineScoreDbContext> liveDbContextFactory,
        Action<string> report)
    {
        await using var staging = new WineScoreDbContext(stagingOptions);
        // Including the municipality makes its name and postal code available. Staged entities are
        // never attached to the live context; new entities are built from their values instead.
        var staged = await staging.Winemakers.Include(w => w.Municipality).ToListAsync();

        await using var live = await liveDbContextFactory.CreateDbContextAsync();
        // Adding every staged name to this set also skips duplicates inside the staging file. For
        // example, with "A" live and staged "a", "B", "b", the result is imported 1 and skipped 2.
        var seenNames = (await live.Winemakers.Select(w => w.Name).ToListAsync())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The cache is keyed case-insensitively and filled on both lookup and creation, so each
        // municipality name reaches the database at most once per category.
        var municipalityIdByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        var imported = 0;
        var skipped = 0;
        foreach (var winemaker in staged)
        {
            if (!seenNames.Add(winemaker.Name))
            {
                skipped++;
                continue;
            }

            // The live row keeps no municipality when the staged one has none.
            int? municipalityId = null;
            if (winemaker.Municipality is not null)
            {
                municipalityId = await ResolveOrCreateMunicipalityAsync(
                    live, municipalityIdByName, winemaker.Municipality.Name, winemaker.Municipality.PostalCode);
            }

            // Id is not copied, so the live database assigns a new key.
            live.Winemakers.Add(new Winemaker
            {
                Name = winemaker.Name,
                Address = winemaker.Address,
                Phone = winemaker.Phone,
                Email = winemaker.Email,
                Note = winemaker.Note,
                MunicipalityId = municipalityId,
            });
            imported++;
        }

        // A single save writes the added rows, although creating a municipality may already have
        // saved some of them.
        await live.SaveChangesAsync();
        report($"Dodavatelé: naimportováno {imported}, přeskočeno {skipped} (už existují ve výstavě).");
        return (imported, skipped);
    }

    private static async Task<(int imported, int skipped)> ImportDegustatorsAsync(
        DbContextOptions<WineScoreDbContext> stagingOptions,
        IDbContextFactory<WineScoreDbContext> liveDbContextFactory,
        Action<string> report)
    {
        await using var staging = new WineScoreDbContext(stagingOptions);
        var staged = await staging.Degustators.Include(d => d.Municipality).ToListAsync();

        await using var live = await liveDbContextFactory.CreateDbContextAsync();
        var seenNames = (await live.Degustators.Select(d => d.Name).ToListAsync())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var municipalityIdByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        var imported = 0;
        var skipped = 0;
        foreach (var degustator in staged)
        {
            if (!seenNames.Add(degustator.Name))
            {
                skipped++;
                continue;
            }

            int? municipalityId = null;
            if (degustator.Municipality is not null)
            {
                // Follows the same resolution as winemakers, with its own cache.
                municipalityId = await ResolveOrCreateMunicipalityAsync(
                    live, municipalityIdByName, degustator.Municipality.Name, degustator.Municipality.PostalCode);
            }

            // Besides the name, only the preference, experience level and resolved municipality
            // are carried over.
            live.Degustators.Add(new Degustator
            {
                Name = degustator.Name,
                Preference = degustator.Preference,
                ExperienceLevel = degustator.ExperienceLevel,
                MunicipalityId = municipalityId,
            });
            imported++;
        }

        await live.SaveChangesAsync();
        report($"Hodnotitelé: naimportováno {imported}, přeskočeno {skipped} (už existují).");
        return (imported, skipped);
    }

    private static async Task<(int imported, int skipped)> ImportNotesAsync(
        DbContextOptions<WineScoreDbContext> stagingOptions,
        IDbContextFactory<WineScoreDbContext> liveDbContextFactory,
        Action<string> report)
    {
        await using var staging = new WineScoreDbContext(stagingOptions);
        var staged = await staging.Notes.ToListAsync();

        await using var live = await liveDbContextFactory.CreateDbContextAsync();
        // Notes have no name, so their text is the duplicate key, compared case-insensitively.
        var seenTexts = (await live.Notes.Select(n => n.Text).ToListAsync())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var imported = 0;
        var skipped = 0;
        foreach (var note in staged)
        {
            if (!seenTexts.Add(note.Text))
            {
                skipped++;
                continue;
            }

            // Only the text is copied into a new note.
            live.Notes.Add(new Note { Text = note.Text });
            imported++;
        }

        await live.SaveChangesAsync();
        report($"Poznámky: naimportováno {imported}, přeskočeno {skipped} (už existují).");
        return (imported, skipped);
    }

    private static async Task<int> ResolveOrCreateMunicipalityAsync(
        WineScoreDbContext db, Dictionary<string, int> cache, string name, string postalCode)
    {
        if (cache.TryGetValue(name, out var cachedId))
        {
            return cachedId;
        }

        // A database match is made by name only, so an existing municipality keeps its own postal
        // code. The staged postal code is used only when creating a new municipality.
        var existing = await db.Municipalities.FirstOrDefaultAsync(m => m.Name == name);
        if (existing is not null)
        {
            cache[name] = existing.Id;
            return existing.Id;
        }

        var municipality = new Municipality { Name = name, PostalCode = postalCode };
        db.Municipalities.Add(municipality);
        // Saving is needed so the generated Id can be read back. It also writes any records
        // already added to this shared context.
        await db.SaveChangesAsync();
        cache[name] = municipality.Id;
        return municipality.Id;
    }
}
