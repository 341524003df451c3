/*
 * Writes score rows to a single-sheet Excel workbook: a bold header row, then one row per sample
 * in the chosen order. Columns are sized to their content before the workbook is saved to the
 * given path.
 */
using ClosedXML.Excel;
using WineScore.App.ViewModels;

namespace WineScore.App.Services;

public static class CatalogExporter
{
    public enum SortMode { ByWinemaker, ByVariety }

    public static void Export(string filePath, IReadOnlyList<ScoreOverviewRow> rows, SortMode sortMode, bool splitSampleNumber = false)
    {
        // Any mode other than ByWinemaker sorts by variety, then vintage. Rows with a null key
        // sort first.
        IEnumerable<ScoreOverviewRow> sorted = sortMode switch
        {
            SortMode.ByWinemaker => rows.OrderBy(r => r.Town).ThenBy(r => r.WinemakerName),
            _ => rows.OrderBy(r => r.GrapeVarietyName).ThenBy(r => r.WineVintage)
        };

        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Katalog");

        // Headers and the cell writes below must list columns in the same order. The optional
        // Zkratka column shifts every later column right by one.
        var headers = new List<string> { "Soutěžní č." };
        if (splitSampleNumber) headers.Add("Zkratka");
        headers.AddRange(["Vinař", "Obec", "Odrůda", "Ročník", "Přívlastek", "Body", "Ocenění"]);
        for (int i = 0; i < headers.Count; i++) sheet.Cell(1, i + 1).Value = headers[i];

        int row = 2;
        foreach (var r in sorted)
        {
            int col = 1;
            // In split mode the sequence number replaces the competition number, and the
            // abbreviation follows in its own column.
            sheet.Cell(row, col++).Value = splitSampleNumber ? r.SampleSequenceNumber : r.CompetitionNumber;
            if (splitSampleNumber) sheet.Cell(row, col++).Value = r.GrapeVarietyAbbreviation;
            sheet.Cell(row, col++).Value = r.WinemakerName;
            sheet.Cell(row, col++).Value = r.Town;
            sheet.Cell(row, col++).Value = r.GrapeVarietyName;
            sheet.Cell(row, col++).Value = r.WineVintage;
            sheet.Cell(row, col++).Value = r.WinePredicateName;
            sheet.Cell(row, col++).Value = (double)r.Points;
            sheet.Cell(row, col).Value = r.AwardText;
            row++;
        }

        sheet.Range(1, 1, 1, headers.Count).Style.Font.Bold = true;
        sheet.Columns().AdjustToContents();

        workbook.SaveAs(filePath);
    }
}
