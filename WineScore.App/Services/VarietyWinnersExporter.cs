/*
 * Finds the top-scoring wine samples for each grape variety and exports them either as a PDF table
 * through QuestPDF or as an Excel sheet through ClosedXML. Both export paths call FindWinners
 * first. FindWinners filters the rows, groups them, applies the minimum sample count and keeps
 * every tie at the top score. The renderers then only lay out the returned rows in the order
 * given. BuildPdfDocument returns a Document that ExportPdf writes to disk, while Export builds
 * and saves the workbook directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WineScore.App.ViewModels;

namespace WineScore.App.Services;

public static class VarietyWinnersExporter
{
    /// <summary>
    /// Sestaví reportní dokument s vítězi odrůd. Páry (varieta × mladé/staré víno) s nejvyšším bodem
    /// a alespoň <paramref name="minSampleCount"/> vzorky. Při shodě více vítězů na stejný bod se
    /// vypíší všichni stejně (výpočet používá přesné <c>decimal</c>, tj. nedochází k zaokrouhlení).
    /// </summary>
    public static Document BuildPdfDocument(IReadOnlyList<ScoreOverviewRow> rows, string exhibitionName, int youngWineVintageThreshold, int minSampleCount, bool ignoreVintageForWinner, string? organizerName = null, bool freeEditionLimited = false, bool isFreeEdition = false, bool showPredicate = true, bool showNote = true, bool truncateLongNames = false, PdfTableStyle tableStyle = PdfTableStyle.Grid)
    {
        // Winners are computed once before layout, and this one ordered list feeds every body row.
        // The PDF therefore lists varieties alphabetically, with young wines before old ones
        // within a variety.
        var winners = FindWinners(rows, youngWineVintageThreshold, minSampleCount, ignoreVintageForWinner);

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30f);
                page.DefaultTextStyle(x => x.FontSize(9f));
                ReportBranding.ApplyHeader(page.Header(), isFreeEdition, header =>
                {
                    header.Item().Text(ReportHeader.Build(exhibitionName, organizerName))
                        .FontSize(12f)
                        .Bold();
                    header.Item().Text("VÍTĚZOVÉ JEDNOTLIVÝCH ODRŮD")
                        .FontSize(15f)
                        .Bold()
                        .Italic();
                    // The subtitle describes the grouping rule that FindWinners applies for the
                    // same ignoreVintageForWinner value, so the wording must stay in step with
                    // that method.
                    header.Item().PaddingTop(4f).Text(ignoreVintageForWinner
                        ? $"Vítěz odrůdy je nejlépe hodnocené víno, pokud je {minSampleCount} a více vzorků od odrůdy (mladé a staré víno dohromady)."
                        : $"Vítěz odrůdy je nejlépe hodnocené víno, pokud je {minSampleCount} a více vzorků od odrůdy a ročníku (mladé a staré víno).")
                        .FontSize(8f)
                        .Italic()
                        .FontColor(Colors.Grey.Darken1);

                    ReportLimitNotice.ApplyToPdfHeader(header, freeEditionLimited);
                });

                page.Content().PaddingTop(10f).Table(table =>
                {
                    // The number and order of columns here must match the header cells and the
                    // body cells below. The predicate and note columns depend on the same two
                    // flags in all three places; if one place changes alone, cells shift into the
                    // wrong columns.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.8f);
                        columns.RelativeColumn(0.9f);
                        columns.RelativeColumn(2.0f);
                        columns.RelativeColumn(1.8f);
                        if (showPredicate) columns.RelativeColumn(1f);
                        if (showNote) columns.RelativeColumn(1.4f);
                        columns.RelativeColumn(0.9f);
                        columns.RelativeColumn(0.9f);
                    });

                    // Rows get a minimum height of 17 points when long names are truncated and 28
                    // points otherwise.
                    var rowMinHeight = truncateLongNames ? 17 : 28;
                    var rowIndex = 0;

                    // This local function reads rowIndex at the moment each cell is built. All
                    // cells of one winner therefore get the same index, and ApplyRowBackground
                    // receives it for that row's background.
                    IContainer BodyCell(IContainer c) => PdfTableStyler.ApplyRowBackground(PdfTableStyler.ApplyBorder(c, tableStyle, 0.5f), tableStyle, rowIndex)
                        .Padding(3f, unit: Unit.Point)
                        .MinHeight(rowMinHeight);

                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderCell).Text("Název").Bold();
                        header.Cell().Element(HeaderCell).Text("Č.").Bold();
                        header.Cell().Element(HeaderCell).Text("Dodavatel").Bold();
                        header.Cell().Element(HeaderCell).Text("Obec").Bold();
                        if (showPredicate) header.Cell().Element(HeaderCell).Text("Přívl.").Bold();
                        if (showNote) header.Cell().Element(HeaderCell).Text("Pozn.").Bold();
                        header.Cell().Element(HeaderCell).Text("Roč.").Bold();
                        header.Cell().Element(HeaderCell).Text("Body").Bold();
                    });

                    foreach (var w in winners)
                    {
                        var winemaker = w.Sample.WinemakerName;
                        var town = w.Sample.Town;
                        // A missing predicate and a "-" placeholder both print as an empty cell;
                        // the Excel export applies the same rule.
                        var predicate = w.Sample.WinePredicateName is null or "-"
                            ? string.Empty
                            : w.Sample.WinePredicateName;
                        var note = w.Sample.Note;

                        // Truncation affects only the PDF text, with limits of 18, 16, 9 and 13
                        // for winemaker, town, predicate and note.
                        if (truncateLongNames)
                        {
                            winemaker = TextTruncation.Truncate(winemaker, 18);
                            town = TextTruncation.Truncate(town, 16);
                            predicate = TextTruncation.Truncate(predicate, 9);
                            note = TextTruncation.Truncate(note, 13);
                        }

                        table.Cell().Element(BodyCell).Text(w.Variety);
                        table.Cell().Element(BodyCell).Text(w.Sample.CompetitionNumber);
                        table.Cell().Element(BodyCell).Text(winemaker);
                        table.Cell().Element(BodyCell).Text(town);
                        if (showPredicate) table.Cell().Element(BodyCell).Text(predicate);
                        if (showNote) table.Cell().Element(BodyCell).Text(note);
                        // Every winner has a vintage because FindWinners drops rows without one,
                        // so this cell shows the year.
                        table.Cell().Element(BodyCell).Text(w.Sample.WineVintage?.ToString());
                        table.Cell().Element(BodyCell).Text(FormatPoints(w.Sample.Points));

                        // The index is incremented after the row's cells are built, so BodyCell
                        // sees 0 for the first winner, 1 for the second, and so on.
                        rowIndex++;
                    }

                    // The function is declared after its use, which works because C# local
                    // functions can be called anywhere in their enclosing block.
                    IContainer HeaderCell(IContainer c) => PdfTableStyler.ApplyBorder(c, tableStyle, 0.5f)
                        .Background(Colors.Grey.Lighten3)
                        .Padding(3f, unit: Unit.Point);
                });
            });
        });
    }

    /// <summary>
    /// Builds the same document as BuildPdfDocument and writes it straight to filePath.
    /// </summary>
    public static void ExportPdf(string filePath, IReadOnlyList<ScoreOverviewRow> rows, string exhibitionName, int youngWineVintageThreshold, int minSampleCount, bool ignoreVintageForWinner, string? organizerName = null, bool freeEditionLimited = false, bool showPredicate = true, bool showNote = true, bool truncateLongNames = false, PdfTableStyle tableStyle = PdfTableStyle.Grid)
    {
        var document = BuildPdfDocument(rows, exhibitionName, youngWineVintageThreshold, minSampleCount, ignoreVintageForWinner, organizerName, freeEditionLimited, showPredicate: showPredicate, showNote: showNote, truncateLongNames: truncateLongNames, tableStyle: tableStyle);
        document.GeneratePdf(filePath);
    }

    public static void Export(
        string filePath,
        IReadOnlyList<ScoreOverviewRow> rows,
        int youngWineVintageThreshold,
        int minSampleCount,
        bool ignoreVintageForWinner,
        bool freeEditionLimited = false,
        bool splitSampleNumber = false)
    {
        var winners = FindWinners(rows, youngWineVintageThreshold, minSampleCount, ignoreVintageForWinner);

        // The workbook is disposed when the method ends, after SaveAs has run.
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Vítězové odrůd");

        // The header list mirrors the values written for each row. With splitSampleNumber, an
        // extra abbreviation column follows the number and every later column moves one to the
        // right.
        var headers = new List<string> { "Název", "Č." };
        if (splitSampleNumber)
        {
            headers.Add("Zkratka");
        }

        headers.AddRange(["Dodavatel", "Obec", "Adresa", "Přívlastek", "Poznámka", "Roč.", "Body"]);
        for (var columnIndex = 0; columnIndex < headers.Count; columnIndex++)
        {
            worksheet.Cell(1, columnIndex + 1).Value = headers[columnIndex];
        }

        // Row 1 holds the headers, so data starts at row 2.
        var rowIndex = 2;
        foreach (var w in winners)
        {
            var columnIndex = 1;
            worksheet.Cell(rowIndex, columnIndex++).Value = w.Variety;
            // With splitSampleNumber, this column holds the sequence number and the next one holds
            // the variety abbreviation; otherwise it holds the competition number.
            worksheet.Cell(rowIndex, columnIndex++).Value = splitSampleNumber
                ? w.Sample.SampleSequenceNumber
                : w.Sample.CompetitionNumber;
            if (splitSampleNumber)
            {
                worksheet.Cell(rowIndex, columnIndex++).Value = w.Sample.GrapeVarietyAbbreviation;
            }

            worksheet.Cell(rowIndex, columnIndex++).Value = w.Sample.WinemakerName;
            worksheet.Cell(rowIndex, columnIndex++).Value = w.Sample.Town;
            worksheet.Cell(rowIndex, columnIndex++).Value = w.Sample.WinemakerAddress;
            worksheet.Cell(rowIndex, columnIndex++).Value =
                w.Sample.WinePredicateName is null or "-"
                    ? string.Empty
                    : w.Sample.WinePredicateName;
            worksheet.Cell(rowIndex, columnIndex++).Value = w.Sample.Note;
            worksheet.Cell(rowIndex, columnIndex++).Value = w.Sample.WineVintage;
            // Points are converted from decimal to double for the cell value.
            worksheet.Cell(rowIndex, columnIndex).Value = (double)w.Sample.Points;
            rowIndex++;
        }

        // Bold covers exactly as many header cells as were written, a count that depends on
        // splitSampleNumber.
        worksheet.Range(1, 1, 1, headers.Count).Style.Font.Bold = true;
        ReportLimitNotice.ApplyToSheet(worksheet, freeEditionLimited);
        // Column widths are fitted only after all values are written, so they reflect every cell.
        worksheet.Columns().AdjustToContents();
        workbook.SaveAs(filePath);
    }

    /// <summary>
    /// One output row holds the variety name, whether the winner is in the young-wine group (always
    /// false when vintage is ignored), and the winning sample.
    /// </summary>
    private record WinnerRow(
        string Variety,
        bool IsYoung,
        ScoreOverviewRow Sample);

    /// <summary>
    /// Z každé skupiny (odrůda, případně odrůda × mladé/staré víno) s alespoň
    /// <paramref name="minSampleCount"/> vzorky vybere vzorky s nejvyšším bodem. Bezpečně vrací
    /// více vzorků, pokud mají shodně nejvyšší body.
    /// </summary>
    private static List<WinnerRow> FindWinners(
        IReadOnlyList<ScoreOverviewRow> rows,
        int youngWineVintageThreshold,
        int minSampleCount,
        bool ignoreVintageForWinner)
    {
        // Rows without a vintage or with a blank variety name never compete. The vintage check
        // also guarantees that WineVintage has a value in the grouping below.
        var qualifying = rows
            .Where(r => r.WineVintage.HasValue && !string.IsNullOrWhiteSpace(r.GrapeVarietyName));

        // Here all samples of a variety form one group. For example, with minSampleCount 3, a
        // variety with two young and two old samples qualifies here with 4 samples, but it would
        // not qualify in the split path.
        if (ignoreVintageForWinner)
        {
            // Jeden vítěz na odrůdu — mladé vs. staré víno se nerozděluje.
            return qualifying
                .GroupBy(r => r.GrapeVarietyName)
                .Where(g => g.Count() >= minSampleCount)
                .SelectMany(g => TopScorers(g).Select(r => new WinnerRow(g.Key, false, r)))
                .OrderBy(w => w.Variety, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(w => w.Sample.CompetitionNumber)
                .ToList();
        }

        // A sample counts as young when its vintage is at or above the threshold: with threshold
        // 2023, vintages 2023 and 2024 are young and 2022 is old. Each (variety, young) group must
        // reach minSampleCount on its own. Keys use default, case-sensitive string equality, while
        // sorting ignores case. Results sort by variety, then true before false so young comes
        // first, then competition number.
        return qualifying
            .GroupBy(r => (r.GrapeVarietyName, IsYoung: r.WineVintage!.Value >= youngWineVintageThreshold))
            .Where(g => g.Count() >= minSampleCount)
            .SelectMany(g => TopScorers(g).Select(r => new WinnerRow(g.Key.GrapeVarietyName, g.Key.IsYoung, r)))
            .OrderBy(w => w.Variety, StringComparer.CurrentCultureIgnoreCase)
            .ThenByDescending(w => w.IsYoung)  // mladé první
            .ThenBy(w => w.Sample.CompetitionNumber)
            .ToList();
    }

    /// <summary>
    /// Returns every sample whose points equal the group maximum, so a tie yields several winners:
    /// points 88.5, 90 and 90 return both 90s. The comparison uses exact decimal values, and Max
    /// never sees an empty group because every group comes from GroupBy.
    /// </summary>
    private static IEnumerable<ScoreOverviewRow> TopScorers(IEnumerable<ScoreOverviewRow> group)
    {
        var topPoints = group.Max(r => r.Points);
        return group.Where(r => r.Points == topPoints);
    }

    /// <summary>
    /// Keeps at most one decimal place, drops a trailing zero and forces a decimal comma, so 90
    /// prints as "90" and 88.5 as "88,5".
    /// </summary>
    private static string FormatPoints(decimal points) => points.ToString("0.#").Replace('.', ',');
}
