/*
 * Covers the CSV import path. It reads a file into a SourceTable of headers and rows, writes each
 * import kind into a new import file through column mappings, runs a dry-run analysis, and guesses
 * target fields from header text. Reading goes through a real file in a TestDb folder. After each
 * import run the test opens the written database file with CreateDbContext to check what was
 * stored.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using WineScore.CsvImport;
using WineScore.Data.Entities;

namespace WineScore.Tests;

public class CsvImportTests
{
    /// <summary>
    /// Every call writes the same file name, so each call overwrites the previous input.
    /// </summary>
    private static SourceTable ReadCsv(TestDb folder, string text)
    {
        var path = Path.Combine(folder.Folder, "input.csv");
        File.WriteAllText(path, text);
        return CsvSourceReader.Read(path);
    }

    [Fact]
    public void ReadsQuotedFieldsEitherSeparatorAndShortRows()
    {
        using var folder = new TestDb(migrate: false);

        // The separator comes from the header line. A quoted field keeps its semicolon, doubled
        // quotes become one quote, and a CRLF inside quotes stays in the field. The trailing blank
        // line adds no row.
        var semicolons = ReadCsv(folder, "Jméno;Obec;Poznámka\r\n\"Novák; Jan\";Mikulov;\"řekl \"\"dobré\"\"\r\nvíno\"\r\nSvoboda\r\n\r\n");
        Assert.Equal(["Jméno", "Obec", "Poznámka"], semicolons.Headers);
        Assert.Equal(2, semicolons.Rows.Count);
        Assert.Equal(["Novák; Jan", "Mikulov", "řekl \"dobré\"\r\nvíno"], semicolons.Rows[0]);
        // A short row is not padded out to the header count.
        Assert.Equal(["Svoboda"], semicolons.Rows[1]);

        // Commas and bare LF line ends also work, and a last line without a line end is still
        // read.
        var commas = ReadCsv(folder, "Name,Town\nBílá,\"Brno, střed\"");
        Assert.Equal(["Name", "Town"], commas.Headers);
        Assert.Equal(["Bílá", "Brno, střed"], Assert.Single(commas.Rows));

        // A file that is not valid UTF-8 is read as Windows-1250.
        var path = Path.Combine(folder.Folder, "cp1250.csv");
        // The code-pages provider supplies code page 1250 here, and these bytes are not valid
        // UTF-8, which forces the fallback.
        File.WriteAllBytes(path, CodePagesEncodingProvider.Instance.GetEncoding(1250)!.GetBytes("Jméno;Poznámka\r\nJiří Šťastný;Žlutý muškát\r\n"));
        var cp1250 = CsvSourceReader.Read(path);
        Assert.Equal(["Jméno", "Poznámka"], cp1250.Headers);
        Assert.Equal(["Jiří Šťastný", "Žlutý muškát"], Assert.Single(cp1250.Rows));
    }

    [Fact]
    public async Task RunAsyncWritesEachKindIntoANewImportFile()
    {
        using var output = new TestDb("out.wsimport", migrate: false);
        // The rows cover a complete row, a missing name, a case-only duplicate name, a lower-case
        // town with a blank phone, and a row holding only a name.
        var winemakers = new SourceTable(["Jméno", "Obec", "Telefon"],
        [
            ["Jan Novák", "Mikulov", "777"], ["", "Brno"], ["jan novák", "Valtice"], ["Eva Malá", "mikulov", " "], ["Petr Svoboda"],
        ]);
        List<ColumnMapping> mappings = [new(0, ImportFields.Name), new(1, ImportFields.Municipality), new(2, ImportFields.Phone)];
        var log = new List<string>();

        var summary = await CsvImportService.RunAsync(new CsvImportOptions(ImportKind.Winemaker, winemakers, mappings, output.Path), log.Add);

        // The two skipped rows are the one with no name and the duplicate.
        Assert.Equal((3, 2), (summary.Imported, summary.Skipped));
        // Row numbers count the header as row 1, so the second data row is row 3; the message
        // shows the row's values joined by " | ".
        Assert.Contains("  Řádek 3: přeskočeno - chybí jméno ( | Brno).", summary.Messages);
        // The duplicate is found without regard to case, and the first occurrence is kept.
        Assert.Contains("  Řádek 4: přeskočeno - „jan novák“ je v souboru víckrát.", summary.Messages);
        Assert.Equal(summary.Messages, log);
        await using (var db = output.CreateDbContext())
        {
            var rows = await db.Winemakers.Include(w => w.Municipality).OrderBy(w => w.Id).ToListAsync();
            // The lower-case town reuses the first spelling, a whitespace phone becomes null, and
            // missing columns give null.
            Assert.Equal([("Jan Novák", "Mikulov", "777"), ("Eva Malá", "Mikulov", null), ("Petr Svoboda", null, null)],
                rows.Select(w => (w.Name, w.Municipality?.Name, w.Phone)));
            // The other two towns appear only on skipped rows, so no municipality is created for
            // them.
            Assert.Equal(1, await db.Municipalities.CountAsync());
        }

        using var tasterOutput = new TestDb("tasters.wsimport", migrate: false);
        List<ColumnMapping> tasterMappings = [new(0, ImportFields.Name), new(1, ImportFields.Preference), new(2, ImportFields.ExperienceLevel)];
        // The second run to the same file in one session replaces the first run's rows.
        await CsvImportService.RunAsync(new CsvImportOptions(ImportKind.Degustator, new SourceTable(["Jméno"], [["Zdeněk Žák"]]), tasterMappings, tasterOutput.Path));
        var tasters = new SourceTable(["Jméno", "Preference", "Úroveň"], [["Anna", "bílé", "5"], ["Josef", "Červená", "9"], ["Karel", "", "x"]]);
        summary = await CsvImportService.RunAsync(new CsvImportOptions(ImportKind.Degustator, tasters, tasterMappings, tasterOutput.Path));
        Assert.Equal((3, 0), (summary.Imported, summary.Skipped));
        await using (var db = tasterOutput.CreateDbContext())
        {
            // Preference words map regardless of case, and an empty one gives None. Both level 9
            // and the non-numeric "x" end up as 3.
            Assert.Equal([("Anna", TasterPreference.White, 5), ("Josef", TasterPreference.Red, 3), ("Karel", TasterPreference.None, 3)],
                (await db.Degustators.OrderBy(d => d.Id).ToListAsync()).Select(d => (d.Name, d.Preference, d.ExperienceLevel)));
        }

        var notes = new SourceTable(["Text"], [["Barrique"], [" "]]);
        // AnalyzeAsync takes no output path, yet it reports counts and messages. A note's text is
        // mapped through ImportFields.Name, and a whitespace-only text counts as missing.
        summary = await CsvImportService.AnalyzeAsync(ImportKind.Note, notes, [new(0, ImportFields.Name)]);
        Assert.Equal((1, 1), (summary.Imported, summary.Skipped));
        Assert.StartsWith("  Řádek 3: přeskočeno - chybí text", summary.Messages[0]);
    }

    [Fact]
    public void GuessesFieldsFromTypicalHeaders()
    {
        var winemakerFields = ImportFields.For(ImportKind.Winemaker);
        // The helper returns the Key of the field guessed for a header, using that kind's own
        // field list.
        string Guess(string header, ImportKind kind = ImportKind.Winemaker) =>
            ImportFields.GuessField(header, ImportFields.For(kind), kind).Key;

        // The header is trimmed and matched even though it holds a longer phrase.
        Assert.Equal(ImportFields.Name, Guess(" Jméno vinaře "));
        Assert.Equal(ImportFields.Address, Guess("Adresa"));
        Assert.Equal(ImportFields.Municipality, Guess("Město"));
        // A header naming both phone and e-mail goes to Phone.
        Assert.Equal(ImportFields.Phone, Guess("Tel./e-mail"));
        Assert.Equal(ImportFields.Email, Guess("E-mail"));
        Assert.Equal(ImportFields.Note, Guess("Poznámka"));
        // Preference is not among the winemaker fields, so the guess falls back to None.
        Assert.Equal(ImportFields.None, Guess("Preference"));
        Assert.Equal(ImportFields.Preference, Guess("Preference", ImportKind.Degustator));
        Assert.Equal(ImportFields.ExperienceLevel, Guess("Úroveň", ImportKind.Degustator));
        // Notes keep their text in the Name field, so a note header maps there.
        Assert.Equal(ImportFields.Name, Guess("Poznámka", ImportKind.Note));
        Assert.Equal(ImportFields.None, Guess("Obec", ImportKind.Note));
        // An unmatched header gives the None option, whose ToString is the label shown in the
        // column picker.
        Assert.Equal("-- Nepoužívat --", ImportFields.GuessField("IČO", winemakerFields, ImportKind.Winemaker).ToString());
    }
}
