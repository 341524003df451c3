/*
 * Ranks winemakers by the average of their best-scored samples and writes that ranking either as a
 * QuestPDF document or as a ClosedXML workbook. Both output paths call RankWinemakers first, so
 * the PDF and the sheet always show the same order and places. RankWinemakers groups rows per
 * winemaker and drops winemakers with too few samples. CompareForRanking orders the rest and is
 * reused to decide which neighbours share a place. FormatAverage formats the average for the PDF
 * only; the sheet stores the raw number.
 */
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WineScore.App.ViewModels;

namespace WineScore.App.Services;

/// <summary>
/// Kolekce vinaře: pořadí vinařů podle průměru nejlépe hodnocených vzorků, export do PDF a Excelu.
/// </summary>
public static class CollectionAverageExporter
{
    private const string TieNote = "V případě shody rozhoduje další vzorek.";

    /// <summary>
    /// Holds one winemaker's ranking data; PointsDescending keeps every score, not only the best
    /// ones, because CompareForRanking reads the scores beyond the averaged ones.
    /// </summary>
    private record WinemakerCollection(
        string WinemakerName,
        string? Town,
        string? Address,
        decimal Average,
        IReadOnlyList<decimal> PointsDescending);

    public static Document BuildPdfDocument(
        IReadOnlyList<ScoreOverviewRow> rows,
        string? exhibitionName,
        int bestSampleCount,
        string? organizerName = null,
        bool freeEditionLimited = false,
        bool isFreeEdition = false)
    {
        var ranked = RankWinemakers(rows, bestSampleCount);

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(9));
                // The freeEditionLimited notice is added at the end of this header, after the
                // title lines.
                ReportBranding.ApplyHeader(page.Header(), isFreeEdition, header =>
                {
                    header.Item().Text(ReportHeader.Build(exhibitionName, organizerName)).FontSize(12).Bold();
                    header.Item().Text("Kolekce – bodový průměr").FontSize(15).Bold().Italic();
                    // The wording assumes bestSampleCount matches the filter in RankWinemakers,
                    // where winemakers with fewer samples are left out.
                    header.Item().PaddingTop(4).Text($"Průměr {bestSampleCount} nejlépe hodnocených vzorků vinaře (minimálně {bestSampleCount} ohodnocené vzorky). {TieNote}")
                        .FontSize(8).Italic().FontColor(Colors.Grey.Darken1);
                    ReportLimitNotice.ApplyToPdfHeader(header, freeEditionLimited);
                });

                page.Content().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The relative widths sum to 7.3, so the Vinař column takes about a third
                        // of the page width.
                        columns.RelativeColumn(0.7f);
                        columns.RelativeColumn(2.3f);
                        columns.RelativeColumn(1.8f);
                        columns.RelativeColumn(1.5f);
                        columns.RelativeColumn(1f);
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderCell).Text("Pořadí").Bold();
                        header.Cell().Element(HeaderCell).Text("Vinař").Bold();
                        header.Cell().Element(HeaderCell).Text("Obec").Bold();
                        header.Cell().Element(HeaderCell).Text("Adresa").Bold();
                        header.Cell().Element(HeaderCell).Text("Body").Bold();
                    });

                    // Tied winemakers repeat the same place number, so "1." can appear on several
                    // rows.
                    foreach (var (place, c) in ranked)
                    {
                        table.Cell().Element(BodyCell).Text($"{place}.");
                        table.Cell().Element(BodyCell).Text(c.WinemakerName);
                        table.Cell().Element(BodyCell).Text(c.Town);
                        table.Cell().Element(BodyCell).Text(c.Address);
                        table.Cell().Element(BodyCell).Text(FormatAverage(c.Average));
                    }
                });
            });
        });
    }

    /// <summary>
    /// This overload does not pass isFreeEdition, so the header branding is built with false.
    /// </summary>
    public static void ExportPdf(string filePath, IReadOnlyList<ScoreOverviewRow> rows, string? exhibitionName, int bestSampleCount, string? organizerName = null, bool freeEditionLimited = false) =>
        BuildPdfDocument(rows, exhibitionName, bestSampleCount, organizerName, freeEditionLimited).GeneratePdf(filePath);

    public static void Export(string filePath, IReadOnlyList<ScoreOverviewRow> rows, int bestSampleCount, bool freeEditionLimited = false)
    {
        var ranked = RankWinemakers(rows, bestSampleCount);

        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Kolekce – bodový průměr");

        string[] headers = { "Pořadí", "Vinař", "Obec", "Adresa", "Body" };
        for (var i = 0; i < headers.Length; i++)
            sheet.Cell(1, i + 1).Value = headers[i];

        var row = 2;
        foreach (var (place, c) in ranked)
        {
            sheet.Cell(row, 1).Value = place;
            sheet.Cell(row, 2).Value = c.WinemakerName;
            sheet.Cell(row, 3).Value = c.Town;
            sheet.Cell(row, 4).Value = c.Address;
            // The sheet gets the unrounded average as a double, while the PDF shows it trimmed by
            // FormatAverage.
            sheet.Cell(row, 5).Value = (double)c.Average;
            row++;
        }

        // Bolds exactly the header cells from column 1 to the last header column.
        sheet.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;
        ReportLimitNotice.ApplyToSheet(sheet, freeEditionLimited);
        // Runs after all values and the notice are written, so the column widths fit the final
        // content.
        sheet.Columns().AdjustToContents();

        workbook.SaveAs(filePath);
    }

    private static List<(int Place, WinemakerCollection Item)> RankWinemakers(
        IReadOnlyList<ScoreOverviewRow> rows,
        int bestSampleCount)
    {
        // Every sample is its winemaker's own entry, so all rows count toward a collection.
        // WinemakerId is dereferenced with !, so a row without an id throws.
        var groups = rows
            .GroupBy(r => r.WinemakerId!.Value);

        var winemakerCollections = groups
            .Select(g =>
            {
                // The scores are sorted from highest to lowest, so Take(bestSampleCount) picks the
                // best ones. For example, with scores 85, 91, 88 and a count of 2, the average is
                // (91 + 88) / 2 = 89.5.
                var ordered = g.OrderByDescending(r => r.Points).Select(r => r.Points).ToList();
                // Name, town and address come from the first row in the group, even if other rows
                // of that winemaker differ.
                var winemakerRow = g.First();
                return new WinemakerCollection(
                    winemakerRow.WinemakerName ?? string.Empty,
                    winemakerRow.Town,
                    winemakerRow.WinemakerAddress,
                    ordered.Take(bestSampleCount).Average(),
                    ordered);
            })
            .Where(w => w.PointsDescending.Count >= bestSampleCount)
            .OrderBy(w => w, Comparer<WinemakerCollection>.Create((a, b) => CompareForRanking(a, b, bestSampleCount)))
            .ToList();

        // Shodný průměr i shodné další vzorky zůstávají na jednom pořadí (remíza).
        var annotated = new List<(int Place, WinemakerCollection Item)>();
        // Places are dense: averages of 90, 90 and 89 get places 1, 1 and 2, not 1, 1 and 3.
        var place = 0;
        for (var i = 0; i < winemakerCollections.Count; i++)
        {
            // This uses the same comparer as the sort, so only rows the sort treats as equal share
            // a place.
            if (i == 0 || CompareForRanking(winemakerCollections[i], winemakerCollections[i - 1], bestSampleCount) != 0)
                place++;

            annotated.Add((place, winemakerCollections[i]));
        }

        return annotated;
    }

    private static int CompareForRanking(WinemakerCollection a, WinemakerCollection b, int bestSampleCount)
    {
        // The arguments are swapped so that a higher average sorts first.
        var byAverage = b.Average.CompareTo(a.Average);
        if (byAverage != 0)
            return byAverage;

        // Only the samples left out of the average break a tie, compared best against best.
        var aRest = a.PointsDescending.Skip(bestSampleCount).ToList();
        var bRest = b.PointsDescending.Skip(bestSampleCount).ToList();

        // When one list runs out, the remaining extra samples are ignored. For example, rests of
        // [88] and [88, 80] compare as equal.
        var length = Math.Min(aRest.Count, bRest.Count);
        for (var i = 0; i < length; i++)
        {
            var compare = bRest[i].CompareTo(aRest[i]);
            if (compare != 0)
                return compare;
        }

        return 0;
    }

    private static string FormatAverage(decimal average) =>
        average.ToString("0.##").Replace('.', ',');

    private static IContainer HeaderCell(IContainer c) => c.Border(0.5f).Background(Colors.Grey.Lighten3).Padding(3);
    private static IContainer BodyCell(IContainer c) => c.Border(0.5f).Padding(3);
}
