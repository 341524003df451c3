/*
 * Exercises four app services. The seating planner spreads tasters over white and red committees.
 * The staging importer copies a staging import file into a live database. The licence guard strips
 * and restores the registration inside a database file, and the sample limiter cuts the free
 * edition. The import and licence tests build real database files through TestDb, and each step
 * depends on the file state the previous step left.
 */
using Microsoft.EntityFrameworkCore;
using WineScore.App.Services;
using WineScore.Data.Entities;
using WineScore.LegacyImport;

namespace WineScore.Tests;

public class AppServicesTests
{
    /// <summary>
    /// Names are built from the id, so every taster made here gets a distinct name.
    /// </summary>
    private static Degustator Taster(int id, TasterPreference preference) => new() { Id = id, Name = $"T{id}", Preference = preference };

    [Fact]
    public void SeatingPlannerKeepsPreferencesAndEvensOutTables()
    {
        // Ids and committee numbers are set by hand because nothing is saved; the plan is grouped
        // by Id below.
        Committee white1 = new() { Id = 1, CommitteeNumber = 1 }, white2 = new() { Id = 2, CommitteeNumber = 2 }, red = new() { Id = 3, CommitteeNumber = 3 };
        var pool = new List<Degustator>();
        // The pool has nine tasters: ids 0–2 prefer white, 3–4 prefer red, and 5–8 have no
        // preference.
        for (var i = 0; i < 9; i++)
            pool.Add(Taster(i, i < 3 ? TasterPreference.White : i < 5 ? TasterPreference.Red : TasterPreference.None));

        // A seeded Random makes the draw repeatable from run to run.
        var plan = MemberSeatingPlanner.Plan(pool, [white1, white2], [red], new Random(7));

        // Together with the 3 + 3 + 3 grouping below, which sums to nine entries, this shows every
        // taster is placed exactly once.
        Assert.Equal(pool.Count, plan.Select(p => p.Member).Distinct().Count());
        Assert.All(plan.Where(p => p.Member.Preference == TasterPreference.White), p => Assert.NotSame(red, p.To));
        Assert.All(plan.Where(p => p.Member.Preference == TasterPreference.Red), p => Assert.Same(red, p.To));
        // Three of the four without preference go to the two white tables: 3 + 3 + 3.
        Assert.Equal([3, 3, 3], plan.GroupBy(p => p.To.Id).OrderBy(g => g.Key).Select(g => g.Count()));

        // Without red tables everybody sits at the white ones; without tasters or tables nothing is planned.
        var whiteOnly = MemberSeatingPlanner.Plan(pool, [white1, white2], [], new Random(1));
        // Nine tasters over two tables split 5 and 4; the counts are sorted because the draw
        // decides which table gets five.
        Assert.Equal([5, 4], whiteOnly.GroupBy(p => p.To).Select(g => g.Count()).OrderDescending());
        Assert.Empty(MemberSeatingPlanner.Plan(pool, [], [], new Random(1)));
        Assert.Empty(MemberSeatingPlanner.Plan([], [white1], [red], new Random(1)));

        // In every case the expected value lies between 0 and the third argument: all 3 when the
        // last argument is 0, and none when the fourth is 0.
        Assert.Equal(6, MemberSeatingPlanner.SplitNoneForWhite(2, 4, 6, 2, 1));
        Assert.Equal(0, MemberSeatingPlanner.SplitNoneForWhite(9, 0, 3, 1, 1));
        Assert.Equal(3, MemberSeatingPlanner.SplitNoneForWhite(0, 9, 3, 1, 0));
        Assert.Equal(0, MemberSeatingPlanner.SplitNoneForWhite(0, 0, 3, 0, 2));
    }

    [Fact]
    public async Task StagingImporterSkipsNamesAlreadyLiveAndMatchesMunicipalities()
    {
        // The staging file is not migrated here because the legacy import creates the file itself.
        using var staging = new TestDb("staging.wsimport", migrate: false);
        // The three flags are all on, so winemakers, tasters and notes are all read from the
        // legacy tables.
        await LegacyImportService.RunAsync(new LegacyImportOptions(
            Path.Combine(AppContext.BaseDirectory, "TestData", "Legacy"), staging.Path, true, true, true));
        // The CSV import also writes a winemaker's note and a taster's preference and level.
        string tasterName;
        // The staging rows are edited so the importer must carry a note, a preference and a level
        // across to the live database.
        await using (var db = staging.CreateDbContext())
        {
            (await db.Winemakers.SingleAsync(w => w.Name == "Karel Dvořák")).Note = "bio";
            var taster = await db.Degustators.OrderBy(d => d.Id).FirstAsync();
            (tasterName, taster.Preference, taster.ExperienceLevel) = (taster.Name, TasterPreference.White, 5);
            await db.SaveChangesAsync();
        }
        using var live = new TestDb();
        await using (var db = live.CreateDbContext())
        {
            var mikulov = new Municipality { Name = "Mikulov", PostalCode = "69201" };
            // An upper-case copy of a staging name makes the importer skip that winemaker, so name
            // matching ignores case. The town already carries a postal code.
            db.Winemakers.Add(new Winemaker { Name = "JAN NOVÁK", Municipality = mikulov });
            // The lower-case note text counts as the same note as the staging one, so one note is
            // skipped.
            db.Notes.Add(new Note { Text = "barrique" });
            await db.SaveChangesAsync();
        }

        var log = new List<string>();
        // log.Add is the message callback; the assertion below shows every message reaches it in
        // the same order as in the summary.
        var summary = await LegacyStagingImporter.ImportAsync(staging.Path, live, true, true, true, log.Add);

        // Of 4 staging winemakers 1 is already live, both tasters are new, and of 2 notes 1
        // already exists.
        Assert.Equal((3, 1, 2, 0, 1, 1), (summary.WinemakersImported, summary.WinemakersSkipped, summary.DegustatorsImported,
            summary.DegustatorsSkipped, summary.NotesImported, summary.NotesSkipped));
        Assert.Equal(log, summary.Messages);
        await using (var db = live.CreateDbContext())
        {
            // The existing town is reused by name rather than duplicated; the other two towns are
            // new.
            Assert.Equal(["Lednice", "Mikulov", "Valtice"], await db.Municipalities.OrderBy(m => m.Name).Select(m => m.Name).ToListAsync());
            var dvorak = await db.Winemakers.Include(w => w.Municipality).SingleAsync(w => w.Name == "Karel Dvořák");
            // The imported winemaker is attached to the live town, so it picks up that town's
            // postal code and keeps its note.
            Assert.Equal(("69201", "bio"), (dvorak.Municipality!.PostalCode, dvorak.Note));
            var taster = await db.Degustators.SingleAsync(d => d.Name == tasterName);
            Assert.Equal((TasterPreference.White, 5), (taster.Preference, taster.ExperienceLevel));
        }

        // A second import of the same file finds every name already there.
        summary = await LegacyStagingImporter.ImportAsync(staging.Path, live, true, false, false);
        Assert.Equal((0, 4, 0, 0), (summary.WinemakersImported, summary.WinemakersSkipped, summary.DegustatorsImported, summary.DegustatorsSkipped));
    }

    [Fact]
    public async Task LicenseGuardStripsReadsAndRestoresTheRegistration()
    {
        using var testDb = new TestDb();
        // The program runs its database in WAL mode.
        await using (var db = testDb.CreateDbContext())
            await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;");
        // A freshly migrated database has no registered code.
        Assert.Null(DatabaseLicenseGuard.ReadRegisteredLicenseCode(testDb.Path));

        DatabaseLicenseGuard.RestoreLicense(testDb.Path, "LICENCE-A");
        Assert.Equal("LICENCE-A", DatabaseLicenseGuard.ReadRegisteredLicenseCode(testDb.Path));
        await using (var db = testDb.CreateDbContext())
        {
            var organizer = await db.Organizers.SingleAsync();
            // After the restore exactly one organizer row exists, holding these label settings.
            Assert.Equal((1, 90f, 150f, 48), (organizer.LastLabelCopyCount, organizer.SingleLabelOffsetTopMm, organizer.SingleLabelOffsetLeftMm, organizer.SingleLabelFontSize));
            organizer.LicenseMunicipalityText = "Mikulov";
            await db.SaveChangesAsync();
            // The TRUNCATE checkpoint moves the WAL contents into the main file, so a copy of that
            // file alone includes the town text just saved.
            await db.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE);");
        }

        // As the main window saves a copy to give away: the copy is stripped and its file alone,
        // without the -wal, is handed over.
        var copy = Path.Combine(testDb.Folder, "copy.sqlite");
        File.Copy(testDb.Path, copy);
        // Only the copy is stripped; the working database keeps its registration.
        DatabaseLicenseGuard.StripLicense(copy);
        using var handedOver = new TestDb("handed-over.sqlite", migrate: false);
        File.Copy(copy, handedOver.Path);
        Assert.Null(DatabaseLicenseGuard.ReadRegisteredLicenseCode(handedOver.Path));
        DatabaseLicenseGuard.RestoreLicense(handedOver.Path, "LICENCE-B");
        Assert.Equal("LICENCE-B", DatabaseLicenseGuard.ReadRegisteredLicenseCode(handedOver.Path));
        await using (var db = handedOver.CreateDbContext())
        {
            var organizer = await db.Organizers.SingleAsync();
            Assert.True(organizer.IsRegistered);
            // The town text stripped from the copy is not brought back by restoring a different
            // code.
            Assert.Null(organizer.LicenseMunicipalityText);
        }
    }

    [Fact]
    public void SampleLimiterCutsTheFreeEditionToTheFirstHundredByKey()
    {
        // The numbers run from 120 down to 1, so the limiter must sort by key rather than take the
        // first hundred in input order.
        var items = Enumerable.Range(1, 120).Reverse().ToList();

        var (limited, wasLimited) = SampleLimiter.Apply(items, i => i, isPaidEdition: false);
        Assert.True(wasLimited);
        // The limited result comes back in ascending key order.
        Assert.Equal(Enumerable.Range(1, 100), limited);

        // The paid edition gets the input back unchanged. A list of exactly 100 is not limited and
        // keeps its descending order, so only more than 100 items trigger the cut.
        Assert.Equal((items, false), SampleLimiter.Apply(items, i => i, isPaidEdition: true));
        var hundred = items.Take(100).ToList();
        Assert.Equal((hundred, false), SampleLimiter.Apply(hundred, i => i, isPaidEdition: false));
    }
}
