/*
 * Runs the legacy import against fixed tables in TestData/Legacy and checks both the import file
 * it writes and its dry-run analysis. RunAsync replaces any file at the output path, imports only
 * the tables whose flags are on, and reports counts and messages in a summary. AnalyzeAsync reads
 * the same tables and leaves no file behind.
 */
using Microsoft.EntityFrameworkCore;
using WineScore.LegacyImport;

namespace WineScore.Tests;

public class LegacyImportServiceTests
{
    // The tables in TestData/Legacy were written with Debian's pxlib by TestData/make_paradox_tables.c.
    private static readonly string LegacyFolder = Path.Combine(AppContext.BaseDirectory, "TestData", "Legacy");

    [Fact]
    public async Task RunAsyncWritesAWsimportFileFromTheParadoxTables()
    {
        using var output = new TestDb("out.wsimport", migrate: false);
        // A plain text file is put at the output path so the import must replace it rather than
        // open it as a database.
        File.WriteAllText(output.Path, "an earlier file that is replaced");

        var summary = await LegacyImportService.RunAsync(new LegacyImportOptions(LegacyFolder, output.Path, true, true, true));

        // The counts are imported and skipped winemakers, tasters and notes in turn.
        Assert.Equal((4, 2, 2, 2, 2, 3), (summary.WinemakersImported, summary.WinemakersSkipped, summary.DegustatorsImported,
            summary.DegustatorsSkipped, summary.NotesImported, summary.NotesSkipped));
        Assert.Contains(summary.Messages, m => m.StartsWith("Obce.DB: načteno 3 obcí"));
        await using var db = output.CreateDbContext();
        var winemakers = await db.Winemakers.Include(w => w.Municipality).OrderBy(w => w.Name).ToListAsync();
        Assert.Equal(["Eva Malá", "Jan Novák", "Karel Dvořák", "Petr Svoboda"], winemakers.Select(w => w.Name));
        // Sorted by name, the first winemaker has no town, and two winemakers share Mikulov.
        Assert.Equal([null, "Mikulov", "Mikulov", "Valtice"], winemakers.Select(w => w.Municipality?.Name));
        var novak = winemakers[1];
        Assert.Equal(("Náměstí 1", "777111222", "jan@vino.cz"), (novak.Address, novak.Phone, novak.Email));
        var tasters = await db.Degustators.Include(d => d.Municipality).OrderBy(d => d.Name).ToListAsync();
        Assert.Equal(["Anna Bílá", "Josef Černý"], tasters.Select(d => d.Name));
        // Mikulov came from the winemakers without a postal code and keeps none; Lednice is new.
        Assert.Equal([("Mikulov", null), ("Lednice", "69144")], tasters.Select(d => (d.Municipality!.Name, d.Municipality.PostalCode)));
        Assert.Equal(["Barrique", "Sur lie"], await db.Notes.OrderBy(n => n.Text).Select(n => n.Text).ToListAsync());
    }

    [Fact]
    public async Task UntickedTablesAreLeftOutAndAnalysisLeavesNoFile()
    {
        using var output = new TestDb("out.wsimport", migrate: false);
        // The flags select winemakers, tasters and notes in that order; only tasters are on here.
        var summary = await LegacyImportService.RunAsync(new LegacyImportOptions(LegacyFolder, output.Path, false, true, false));

        // A table left out reports zero for both imported and skipped.
        Assert.Equal((0, 0, 2, 0, 0), (summary.WinemakersImported, summary.WinemakersSkipped, summary.DegustatorsImported,
            summary.NotesImported, summary.NotesSkipped));
        await using (var db = output.CreateDbContext())
        {
            Assert.Equal(0, await db.Winemakers.CountAsync());
            Assert.Equal(0, await db.Notes.CountAsync());
        }

        // The matching temporary files are listed before and after the analysis; equal sets show
        // the analysis removes the temporary file it uses.
        var tempFiles = Directory.GetFiles(Path.GetTempPath(), "winescore_legacyimport_analyza_*").ToHashSet();
        var analysis = await LegacyImportService.AnalyzeAsync(LegacyFolder);
        Assert.Equal((4, 2, 2), (analysis.WinemakersImported, analysis.DegustatorsImported, analysis.NotesImported));
        Assert.Equal(tempFiles, Directory.GetFiles(Path.GetTempPath(), "winescore_legacyimport_analyza_*").ToHashSet());

        // A folder without the tables does not throw; the analysis reports each missing table in
        // its messages.
        var missing = await LegacyImportService.AnalyzeAsync(output.Folder);
        Assert.Contains("Dodavatel.DB nenalezen - dodavatelé se nenaimportovali.", missing.Messages);
    }
}
