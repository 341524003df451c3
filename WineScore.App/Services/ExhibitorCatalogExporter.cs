/*
 * Builds a customer-facing catalog of all samples, grouped by winemaker, either as a QuestPDF
 * document or as a ClosedXML worksheet. Both paths group samples by the pair (winemaker name,
 * municipality name) and sort the groups by winemaker name using current-culture, case-insensitive
 * comparison. Within each group, samples follow ReportSampleOrder.InReportOrder, and points are
 * looked up in scoresBySampleId by sample id. ExportPdf only forwards to BuildPdfDocument and
 * writes the result to a file. SampleWord and FormatSugarContent are shared by both outputs.
 */
using System.IO;
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WineScore.App.ViewModels;
using WineScore.Data.Domain;
using WineScore.Data.Entities;

namespace WineScore.App.Services;

/// <summary>Katalog vystavovatelů — všechny vzorky seskupené podle vinaře, pro zákazníky.</summary>
public static class ExhibitorCatalogExporter
{
    /// <summary>
    /// Each show* flag adds a column in three places: ColumnsDefinition, the header and every body
    /// row, always in the same order. A flag added to one place but not the others shifts every
    /// following cell into the wrong column.
    /// </summary>
    public static Document BuildPdfDocument(
        IReadOnlyList<Sample> samples,
        IReadOnlyDictionary<int, ScoreOverviewRow> scoresBySampleId,
        string exhibitionName,
        string? organizerName = null,
        bool freeEditionLimited = false,
        bool isFreeEdition = false,
        bool showPoints = true,
        bool showPredicate = true,
        bool showSugar = true,
        bool showNote = true,
        bool truncateLongNames = false,
        PdfTableStyle tableStyle = PdfTableStyle.Grid)
    {
        // A missing winemaker or municipality becomes an empty string, so all samples without a
        // winemaker form one group with an empty name, which sorts first. The sort uses only the
        // name, so one winemaker in two municipalities gives two separate groups that keep their
        // original relative order.
        var groups = samples
            .GroupBy(s => (s.Winemaker?.Name ?? string.Empty, s.Winemaker?.Municipality?.Name ?? string.Empty))
            .OrderBy(g => g.Key.Item1, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(9));

                ReportBranding.ApplyHeader(page.Header(), isFreeEdition, header =>
                {
                    header.Item().Text(ReportHeader.Build(exhibitionName, organizerName)).FontSize(12).Bold();
                    header.Item().Text("Katalog vystavovatelů").FontSize(15).Bold().Italic();

                    ReportLimitNotice.ApplyToPdfHeader(header, freeEditionLimited);
                });

                page.Content().PaddingTop(10).Column(content =>
                {
                    content.Spacing(10);

                    foreach (var group in groups)
                    {
                        // EnsureSpace(80) moves the whole section to a new page when less than 80
                        // points remain, so a winemaker heading is not left alone at the bottom of
                        // a page.
                        content.Item().EnsureSpace(80).Column(section =>
                        {
                            // For example, a group of 3 samples renders as "Name — Municipality
                            // (3 vzorky)".
                            section.Item().Text(
                                $"{group.Key.Item1} — {group.Key.Item2}  ({group.Count()} {SampleWord(group.Count())})")
                                .FontSize(12).Bold();

                            section.Item().PaddingTop(3).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn(1.3f);
                                    columns.RelativeColumn(2);
                                    columns.RelativeColumn(0.9f);
                                    if (showPredicate) columns.RelativeColumn(1.4f);
                                    if (showSugar) columns.RelativeColumn(1.2f);
                                    if (showPoints) columns.RelativeColumn(0.9f);
                                    if (showNote) columns.RelativeColumn(2);
                                });

                                // Rows are shorter when names are truncated to a fixed length and
                                // taller otherwise.
                                var rowMinHeight = truncateLongNames ? 17 : 28;
                                int rowIndex = 0;

                                // The local function reads rowIndex when each cell is built, so
                                // every cell of one sample gets the same row background. The
                                // rowIndex++ at the end of the loop switches the background for
                                // the next sample.
                                IContainer BodyCell(IContainer c)
                                    => PdfTableStyler.ApplyRowBackground(PdfTableStyler.ApplyBorder(c, tableStyle, 0.5f), tableStyle, rowIndex)
                                        .Padding(3).MinHeight(rowMinHeight);

                                table.Header(header =>
                                {
                                    IContainer HeaderCell(IContainer c)
                                        => PdfTableStyler.ApplyBorder(c, tableStyle, 0.5f).Background(Colors.Grey.Lighten3).Padding(3);

                                    header.Cell().Element(HeaderCell).Text("Vzorek").Bold();
                                    header.Cell().Element(HeaderCell).Text("Odrůda").Bold();
                                    header.Cell().Element(HeaderCell).Text("Ročník").Bold();
                                    if (showPredicate) header.Cell().Element(HeaderCell).Text("Přívlastek").Bold();
                                    if (showSugar) header.Cell().Element(HeaderCell).Text("Cukernatost").Bold();
                                    if (showPoints) header.Cell().Element(HeaderCell).Text("Body").Bold();
                                    if (showNote) header.Cell().Element(HeaderCell).Text("Poznámka").Bold();
                                });

                                foreach (var sample in ReportSampleOrder.InReportOrder(group))
                                {
                                    // When the sample has no score entry, row stays null and the
                                    // Body cell is left empty.
                                    scoresBySampleId.TryGetValue(sample.Id, out var row);

                                    var varietyName = sample.GrapeVariety?.Name;
                                    var predicateName = sample.WinePredicate?.Name;
                                    var note = sample.Note;

                                    if (truncateLongNames)
                                    {
                                        varietyName = TextTruncation.Truncate(varietyName, 16);
                                        predicateName = TextTruncation.Truncate(predicateName, 13);
                                        note = TextTruncation.Truncate(note, 18);
                                    }

                                    table.Cell().Element(BodyCell).Text(sample.CompetitionNumber);
                                    table.Cell().Element(BodyCell).Text(varietyName);
                                    table.Cell().Element(BodyCell).Text(sample.WineVintage.ToString());
                                    if (showPredicate) table.Cell().Element(BodyCell).Text(predicateName);
                                    if (showSugar) table.Cell().Element(BodyCell).Text(FormatSugarContent(sample.SugarContent));
                                    // "0.#" keeps at most one decimal place, and the dot is
                                    // replaced with a comma, so 86.0 shows as "86" and 85.5 as
                                    // "85,5".
                                    if (showPoints) table.Cell().Element(BodyCell).Text(row is null ? string.Empty : row.Points.ToString("0.#").Replace('.', ','));
                                    if (showNote) table.Cell().Element(BodyCell).Text(note);
                                    rowIndex++;
                                }
                            });
                        });
                    }
                });
            });
        });
    }

    /// <summary>
    /// Always passes isFreeEdition: false to the branding header, while freeEditionLimited is still
    /// forwarded to the limit notice.
    /// </summary>
    public static void ExportPdf(
        string filePath,
        IReadOnlyList<Sample> samples,
        IReadOnlyDictionary<int, ScoreOverviewRow> scoresBySampleId,
        string exhibitionName,
        string? organizerName = null,
        bool freeEditionLimited = false,
        bool showPoints = true,
        bool showPredicate = true,
        bool showSugar = true,
        bool showNote = true,
        bool truncateLongNames = false,
        PdfTableStyle tableStyle = PdfTableStyle.Grid)
    {
        BuildPdfDocument(samples, scoresBySampleId, exhibitionName, organizerName, freeEditionLimited,
                isFreeEdition: false, showPoints, showPredicate, showSugar, showNote, truncateLongNames, tableStyle)
            .GeneratePdf(filePath);
    }

    /// <summary>
    /// Unlike the PDF, the Přívlastek and Cukernatost columns are always present here, and only
    /// Body is optional. splitSampleNumber inserts a Zkratka column right after Vzorek.
    /// </summary>
    public static void Export(
        string filePath,
        IReadOnlyList<Sample> samples,
        IReadOnlyDictionary<int, ScoreOverviewRow> scoresBySampleId,
        bool freeEditionLimited = false,
        bool showPoints = true,
        bool splitSampleNumber = false)
    {
        var groups = samples
            .GroupBy(s => (s.Winemaker?.Name ?? string.Empty, s.Winemaker?.Municipality?.Name ?? string.Empty))
            .OrderBy(g => g.Key.Item1, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Katalog vystavovatelů");

        // The header list is built once and repeated above every group. Its order must match the
        // column writes at 189–196.
        var headers = new List<string> { "Vzorek" };
        if (splitSampleNumber) headers.Add("Zkratka");
        headers.AddRange(new[] { "Odrůda", "Ročník", "Přívlastek", "Cukernatost" });
        if (showPoints) headers.Add("Body");
        headers.Add("Poznámka");

        // Cursor over 1-based worksheet rows, shared by headings, header rows, data rows and blank
        // separators.
        int row = 1;
        foreach (var winemakerGroup in groups)
        {
            ws.Cell(row, 1).Value = $"{winemakerGroup.Key.Item1} — {winemakerGroup.Key.Item2} ({winemakerGroup.Count()} {SampleWord(winemakerGroup.Count())})";
            ws.Cell(row, 1).Style.Font.Bold = true;
            row++;

            for (int i = 0; i < headers.Count; i++)
            {
                ws.Cell(row, i + 1).Value = headers[i];
            }
            ws.Range(row, 1, row, headers.Count).Style.Font.Bold = true;
            row++;

            foreach (var sample in ReportSampleOrder.InReportOrder(winemakerGroup))
            {
                scoresBySampleId.TryGetValue(sample.Id, out var scoreRow);

                int col = 1;
                // With splitSampleNumber, only the sequence number parsed from CompetitionNumber
                // is written here, and the variety abbreviation goes into the next column, or "-"
                // when the variety is missing.
                ws.Cell(row, col++).Value = splitSampleNumber ? SampleDisplayOrder.ParseSequenceNumber(sample.CompetitionNumber).ToString() : sample.CompetitionNumber;
                if (splitSampleNumber) ws.Cell(row, col++).Value = sample.GrapeVariety?.Abbreviation ?? "-";
                ws.Cell(row, col++).Value = sample.GrapeVariety?.Name;
                ws.Cell(row, col++).Value = sample.WineVintage;
                ws.Cell(row, col++).Value = sample.WinePredicate?.Name;
                ws.Cell(row, col++).Value = FormatSugarContent(sample.SugarContent);
                // Points are written as a double so the cell stays numeric in Excel. An empty
                // string marks samples with no score.
                if (showPoints) ws.Cell(row, col++).Value = scoreRow is null ? string.Empty : (double)scoreRow.Points;
                ws.Cell(row, col).Value = sample.Note;
                row++;
            }

            // Leaves one blank row between winemaker groups.
            row++;
        }

        // Runs after all groups are written, so the notice's cells are also covered by the column
        // width adjustment that follows.
        ReportLimitNotice.ApplyToSheet(ws, freeEditionLimited);

        // Sizes columns only after all content exists, so widths fit the longest value in each
        // column.
        ws.Columns().AdjustToContents();
        wb.SaveAs(filePath);
    }

    /// <summary>
    /// Chooses the Czech plural form for the count: 1 → "vzorek", 2–4 → "vzorky", and everything
    /// else, including 0 and 5 and above, → "vzorků". For example, 3 → "vzorky" and 12 → "vzorků".
    /// </summary>
    private static string SampleWord(int count)
    {
        if (count == 1) return "vzorek";
        if (count >= 2 && count <= 4) return "vzorky";
        return "vzorků";
    }

    /// <summary>
    /// Null gives an empty cell. Otherwise there is at most one decimal place, a comma separator
    /// and a degree sign, so 11.5 becomes "11,5°" and 20 becomes "20°".
    /// </summary>
    private static string FormatSugarContent(decimal? value)
        => value.HasValue ? value.Value.ToString("0.#").Replace('.', ',') + "°" : string.Empty;
}
