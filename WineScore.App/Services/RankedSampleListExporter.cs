/*
 * Builds ranked sample lists grouped either by grape variety or by the winemaker's municipality.
 * Output is a QuestPDF document or an Excel workbook written with ClosedXML. Each public entry
 * point picks a group key, a title and a per-group writer, then hands off to one shared PDF
 * builder or one shared workbook writer. Both shared builders group samples by the key, sort the
 * groups by key case-insensitively in the current culture, and order the samples inside each group
 * through ReportSampleOrder. Scores are looked up by sample Id in the supplied dictionary, and a
 * sample with no entry gets an empty points cell.
 */
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WineScore.App.ViewModels;
using WineScore.Data.Domain;
using WineScore.Data.Entities;

namespace WineScore.App.Services;

public static class RankedSampleListExporter
{
    /// <summary>
    /// Returns the document without rendering it. The group key is the variety name, so samples
    /// with no variety land in one group with an empty heading. The show flags only remove optional
    /// table columns. isFreeEdition goes to the branding header and freeEditionLimited goes to the
    /// limit notice.
    /// </summary>
    public static Document BuildByVarietyPdfDocument(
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
        => BuildPdfDocument(
            samples,
            exhibitionName,
            organizerName,
            "Řazení vzorků dle odrůd",
            s => s.GrapeVariety?.Name ?? string.Empty,
            (content, group) => WriteVarietyGroup(content, group, scoresBySampleId, showPoints, showPredicate, showSugar, showNote, truncateLongNames, tableStyle),
            freeEditionLimited,
            isFreeEdition);

    /// <summary>
    /// Works like the variety version, but the key is the winemaker's municipality name, which is
    /// empty when the winemaker or the municipality is missing. There is no predicate flag because
    /// the municipality table has no predicate column.
    /// </summary>
    public static Document BuildByMunicipalityPdfDocument(
        IReadOnlyList<Sample> samples,
        IReadOnlyDictionary<int, ScoreOverviewRow> scoresBySampleId,
        string exhibitionName,
        string? organizerName = null,
        bool freeEditionLimited = false,
        bool isFreeEdition = false,
        bool showPoints = true,
        bool showSugar = true,
        bool showNote = true,
        bool truncateLongNames = false,
        PdfTableStyle tableStyle = PdfTableStyle.Grid)
        => BuildPdfDocument(
            samples,
            exhibitionName,
            organizerName,
            "Řazení vzorků dle obcí",
            s => s.Winemaker?.Municipality?.Name ?? string.Empty,
            (content, group) => WriteMunicipalityGroup(content, group, scoresBySampleId, showPoints, showSugar, showNote, truncateLongNames, tableStyle),
            freeEditionLimited,
            isFreeEdition);

    /// <summary>
    /// Shared PDF builder. groupKey decides the grouping, and writeGroup renders one group's
    /// heading and table into the page's content column, once per group in sorted order.
    /// </summary>
    private static Document BuildPdfDocument(
        IReadOnlyList<Sample> samples,
        string exhibitionName,
        string? organizerName,
        string title,
        Func<Sample, string> groupKey,
        Action<ColumnDescriptor, IGrouping<string, Sample>> writeGroup,
        bool freeEditionLimited,
        bool isFreeEdition)
    {
        // ToList makes the grouping and sorting run once here rather than on every enumeration.
        // GroupBy compares keys case-sensitively, so keys that differ only in case become separate
        // groups, which the case-insensitive sort then places next to each other. The empty key
        // sorts before any non-empty one, so ungrouped samples come first.
        var groups = samples
            .GroupBy(groupKey)
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(9));
                // The header content is supplied as a callback: the exhibition/organizer line,
                // then the report title, then the limit notice, which receives the
                // freeEditionLimited flag.
                ReportBranding.ApplyHeader(page.Header(), isFreeEdition, header =>
                {
                    header.Item().Text(ReportHeader.Build(exhibitionName, organizerName))
                          .FontSize(12).Bold();
                    header.Item()
                          .Text(title)
                          .FontSize(15).Bold().Italic();
                    ReportLimitNotice.ApplyToPdfHeader(header, freeEditionLimited);
                });
                page.Content().PaddingTop(10).Column(content =>
                {
                    // Adds 10 points between consecutive group sections. Each writeGroup call
                    // appends one item to this column.
                    content.Spacing(10);
                    foreach (var group in groups)
                        writeGroup(content, group);
                });
            });
        });
    }

    private static void WriteVarietyGroup(
        ColumnDescriptor content, IGrouping<string, Sample> group,
        IReadOnlyDictionary<int, ScoreOverviewRow> scoresBySampleId,
        bool showPoints, bool showPredicate, bool showSugar, bool showNote,
        bool truncateLongNames,
        PdfTableStyle tableStyle)
    {
        // EnsureSpace(80) moves the section to a new page when less than 80 points remain, so a
        // group heading is not left alone at the bottom of a page.
        content.Item().EnsureSpace(80).Column(section =>
        {
            section.Item().Text(group.Key).FontSize(12).Bold();
            section.Item().PaddingTop(3).Table(table =>
            {
                // QuestPDF places cells left to right and wraps them by this column count. The
                // optional columns here, the header cells and the body cells must therefore use
                // the same flags in the same order, or values shift into the wrong columns.
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(1.3f); // Vzorek
                    columns.RelativeColumn(2.0f); // Vinař
                    columns.RelativeColumn(1.8f); // Obec
                    columns.RelativeColumn(0.9f); // Ročník
                    if (showPredicate)
                        columns.RelativeColumn(1.4f); // Přívlastek
                    if (showSugar)
                        columns.RelativeColumn(1.2f); // Cukernatost
                    if (showPoints)
                        columns.RelativeColumn(0.9f); // Body
                    if (showNote)
                        columns.RelativeColumn(2.0f); // Poznámka
                });

                // Truncated mode uses the smaller minimum row height. Without truncation, the
                // taller minimum leaves room for wrapped names.
                var rowMinHeight = truncateLongNames ? 17 : 28;
                var rowIndex = 0;

                // Header cells get the style's border and a fixed light grey background,
                // independent of rowIndex.
                IContainer HeaderCell(IContainer c)
                    => PdfTableStyler.ApplyBorder(c, tableStyle, 0.5f).Background(Colors.Grey.Lighten3)
                        .Padding(3);

                // Reads rowIndex each time a cell is built, so every cell of one sample row gets
                // the same row background, and the background changes only when rowIndex is
                // incremented after the row.
                IContainer BodyCell(IContainer c)
                    => PdfTableStyler.ApplyRowBackground(PdfTableStyler.ApplyBorder(c, tableStyle, 0.5f), tableStyle, rowIndex)
                        .Padding(3).MinHeight(rowMinHeight);

                // A QuestPDF table header is repeated at the top of each page the table spans.
                table.Header(header =>
                {
                    header.Cell().Element(HeaderCell).Text("Vzorek").Bold();
                    header.Cell().Element(HeaderCell).Text("Vinař").Bold();
                    header.Cell().Element(HeaderCell).Text("Obec").Bold();
                    header.Cell().Element(HeaderCell).Text("Ročník").Bold();
                    if (showPredicate) header.Cell().Element(HeaderCell).Text("Přívlastek").Bold();
                    if (showSugar) header.Cell().Element(HeaderCell).Text("Cukernatost").Bold();
                    if (showPoints) header.Cell().Element(HeaderCell).Text("Body").Bold();
                    if (showNote) header.Cell().Element(HeaderCell).Text("Poznámka").Bold();
                });

                foreach (var s in ReportSampleOrder.InReportOrder(group))
                {
                    // When the sample has no score entry, score stays null and the points cell is
                    // written empty.
                    scoresBySampleId.TryGetValue(s.Id, out var score);
                    var winemaker = s.Winemaker?.Name;
                    var municipality = s.Winemaker?.Municipality?.Name;
                    var predicate = s.WinePredicate?.Name;
                    var note = s.Note;
                    // Only the free-text columns are shortened, each with its own length limit: 18
                    // for winemaker and note, 16 for municipality and 13 for predicate. Sample
                    // number, vintage, sugar and points are never truncated.
                    if (truncateLongNames)
                    {
                        winemaker = TextTruncation.Truncate(winemaker, 18);
                        municipality = TextTruncation.Truncate(municipality, 16);
                        predicate = TextTruncation.Truncate(predicate, 13);
                        note = TextTruncation.Truncate(note, 18);
                    }

                    // The cell order must follow the column definitions: sample, winemaker,
                    // municipality and vintage first, then each enabled optional column.
                    table.Cell().Element(BodyCell).Text(s.CompetitionNumber);
                    table.Cell().Element(BodyCell).Text(winemaker);
                    table.Cell().Element(BodyCell).Text(municipality);
                    table.Cell().Element(BodyCell).Text(s.WineVintage.ToString());
                    if (showPredicate)
                        table.Cell().Element(BodyCell).Text(predicate);
                    if (showSugar)
                        table.Cell().Element(BodyCell).Text(FormatSugarContent(s.SugarContent));
                    // A score of 87.0 prints as "87" and 86.46 as "86,5". See FormatPoints.
                    if (showPoints)
                        table.Cell().Element(BodyCell).Text(score == null ? string.Empty : FormatPoints(score.Points));
                    if (showNote)
                        table.Cell().Element(BodyCell).Text(note);
                    // Incremented only after all cells of the row are written, so the next row's
                    // cells see the next index.
                    rowIndex++;
                }
            });
        });
    }

    /// <summary>
    /// Works like the variety group writer, but the variety becomes a fixed column, and the
    /// municipality and vintage columns are dropped because the municipality is already the group
    /// heading.
    /// </summary>
    private static void WriteMunicipalityGroup(
        ColumnDescriptor content, IGrouping<string, Sample> group,
        IReadOnlyDictionary<int, ScoreOverviewRow> scoresBySampleId,
        bool showPoints, bool showSugar, bool showNote,
        bool truncateLongNames,
        PdfTableStyle tableStyle)
    {
        content.Item().EnsureSpace(80).Column(section =>
        {
            section.Item().Text(group.Key).FontSize(12).Bold();
            section.Item().PaddingTop(3).Table(table =>
            {
                // The same rule applies as in the variety table: these definitions, the header
                // cells and the row cells must stay in step.
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(1.3f); // Vzorek
                    columns.RelativeColumn(2.0f); // Vinař
                    columns.RelativeColumn(2.0f); // Odrůda
                    if (showSugar)
                        columns.RelativeColumn(1.2f); // Cukernatost
                    if (showPoints)
                        columns.RelativeColumn(0.9f); // Body
                    if (showNote)
                        columns.RelativeColumn(2.0f); // Poznámka
                });

                var rowMinHeight = truncateLongNames ? 17 : 28;
                var rowIndex = 0;

                IContainer HeaderCell(IContainer c)
                    => PdfTableStyler.ApplyBorder(c, tableStyle, 0.5f).Background(Colors.Grey.Lighten3)
                        .Padding(3);

                IContainer BodyCell(IContainer c)
                    => PdfTableStyler.ApplyRowBackground(PdfTableStyler.ApplyBorder(c, tableStyle, 0.5f), tableStyle, rowIndex)
                        .Padding(3).MinHeight(rowMinHeight);

                table.Header(header =>
                {
                    header.Cell().Element(HeaderCell).Text("Vzorek").Bold();
                    header.Cell().Element(HeaderCell).Text("Vinař").Bold();
                    header.Cell().Element(HeaderCell).Text("Odrůda").Bold();
                    if (showSugar) header.Cell().Element(HeaderCell).Text("Cukernatost").Bold();
                    if (showPoints) header.Cell().Element(HeaderCell).Text("Body").Bold();
                    if (showNote) header.Cell().Element(HeaderCell).Text("Poznámka").Bold();
                });

                foreach (var s in ReportSampleOrder.InReportOrder(group))
                {
                    scoresBySampleId.TryGetValue(s.Id, out var score);
                    var winemaker = s.Winemaker?.Name;
                    var variety = s.GrapeVariety?.Name;
                    var note = s.Note;
                    // All three free-text fields are cut at 18 here.
                    if (truncateLongNames)
                    {
                        winemaker = TextTruncation.Truncate(winemaker, 18);
                        variety = TextTruncation.Truncate(variety, 18);
                        note = TextTruncation.Truncate(note, 18);
                    }

                    table.Cell().Element(BodyCell).Text(s.CompetitionNumber);
                    table.Cell().Element(BodyCell).Text(winemaker);
                    table.Cell().Element(BodyCell).Text(variety);
                    if (showSugar)
                        table.Cell().Element(BodyCell).Text(FormatSugarContent(s.SugarContent));
                    if (showPoints)
                        table.Cell().Element(BodyCell).Text(score == null ? string.Empty : FormatPoints(score.Points));
                    if (showNote)
                        table.Cell().Element(BodyCell).Text(note);
                    // Advances the row-background index for the next sample.
                    rowIndex++;
                }
            });
        });
    }

    /// <summary>
    /// The headers list must match the cells written by the row callback, in count and order. For
    /// example, splitSampleNumber=true with showPoints=true gives nine columns, and both flags
    /// false gives seven.
    /// </summary>
    public static void ExportByVariety(
        string filePath,
        IReadOnlyList<Sample> samples,
        IReadOnlyDictionary<int, ScoreOverviewRow> scoresBySampleId,
        bool freeEditionLimited = false,
        bool showPoints = true,
        bool splitSampleNumber = false)
    {
        var headers = new List<string> { "Vzorek" };
        if (splitSampleNumber)
            headers.Add("Zkratka");
        headers.AddRange(new[] { "Vinař", "Obec", "Ročník", "Přívlastek", "Cukernatost" });
        if (showPoints)
            headers.Add("Body");
        headers.Add("Poznámka");
        ExportGrouped(filePath, samples, scoresBySampleId,
            "Řazení dle odrůd",
            s => s.GrapeVariety?.Name ?? string.Empty,
            headers,
            (sheet, row, s, score) =>
            {
                var col = 1;
                // With splitSampleNumber, the first column holds only the sequence number parsed
                // from the competition number. The next column holds the variety abbreviation, or
                // "-" when the variety or its abbreviation is missing.
                sheet.Cell(row, col++).Value = splitSampleNumber
                    ? SampleDisplayOrder.ParseSequenceNumber(s.CompetitionNumber).ToString()
                    : s.CompetitionNumber;
                if (splitSampleNumber)
                    sheet.Cell(row, col++).Value = s.GrapeVariety?.Abbreviation ?? "-";
                sheet.Cell(row, col++).Value = s.Winemaker?.Name;
                sheet.Cell(row, col++).Value = s.Winemaker?.Municipality?.Name;
                sheet.Cell(row, col++).Value = s.WineVintage;
                sheet.Cell(row, col++).Value = s.WinePredicate?.Name;
                sheet.Cell(row, col++).Value = FormatSugarContentXls(s.SugarContent);
                if (showPoints)
                    sheet.Cell(row, col++).Value = score == null ? string.Empty : (double)score.Points;
                // The note is the last column, so col is not advanced.
                sheet.Cell(row, col).Value = s.Note;
            },
            freeEditionLimited);
    }

    /// <summary>
    /// Same layout rules as the variety export: optional columns are the abbreviation and points,
    /// and the headers must match the callback's cell order.
    /// </summary>
    public static void ExportByMunicipality(
        string filePath,
        IReadOnlyList<Sample> samples,
        IReadOnlyDictionary<int, ScoreOverviewRow> scoresBySampleId,
        bool freeEditionLimited = false,
        bool showPoints = true,
        bool splitSampleNumber = false)
    {
        var headers = new List<string> { "Vzorek" };
        if (splitSampleNumber)
            headers.Add("Zkratka");
        headers.AddRange(new[] { "Vinař", "Odrůda", "Cukernatost" });
        if (showPoints)
            headers.Add("Body");
        headers.Add("Poznámka");
        ExportGrouped(filePath, samples, scoresBySampleId,
            "Řazení dle obcí",
            s => s.Winemaker?.Municipality?.Name ?? string.Empty,
            headers,
            (sheet, row, s, score) =>
            {
                var col = 1;
                sheet.Cell(row, col++).Value = splitSampleNumber
                    ? SampleDisplayOrder.ParseSequenceNumber(s.CompetitionNumber).ToString()
                    : s.CompetitionNumber;
                if (splitSampleNumber)
                    sheet.Cell(row, col++).Value = s.GrapeVariety?.Abbreviation ?? "-";
                sheet.Cell(row, col++).Value = s.Winemaker?.Name;
                sheet.Cell(row, col++).Value = s.GrapeVariety?.Name;
                sheet.Cell(row, col++).Value = FormatSugarContentXls(s.SugarContent);
                if (showPoints)
                    sheet.Cell(row, col++).Value = score == null ? string.Empty : (double)score.Points;
                sheet.Cell(row, col).Value = s.Note;
            },
            freeEditionLimited);
    }

    /// <summary>
    /// Writes each group as a bold key row, a bold header row, one row per sample and one blank
    /// separator row. For example, groups of 3 and 2 samples give: key 1, headers 2, samples 3–5,
    /// blank 6, key 7, headers 8, samples 9–10, blank 11.
    /// </summary>
    private static void ExportGrouped(
        string filePath,
        IReadOnlyList<Sample> samples,
        IReadOnlyDictionary<int, ScoreOverviewRow> scoresBySampleId,
        string sheetName,
        Func<Sample, string> groupKey,
        IReadOnlyList<string> headers,
        Action<IXLWorksheet, int, Sample, ScoreOverviewRow?> writeRow,
        bool freeEditionLimited)
    {
        // The workbook is disposed when the method exits, after SaveAs has written the file.
        using var wb = new XLWorkbook();
        var sheet = wb.Worksheets.Add(sheetName);
        var row = 1;
        var groups = samples
            .GroupBy(groupKey)
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        foreach (var group in groups)
        {
            sheet.Cell(row, 1).Value = group.Key;
            sheet.Cell(row, 1).Style.Font.Bold = true;
            row++;

            for (var col = 0; col < headers.Count; col++)
                sheet.Cell(row, col + 1).Value = headers[col];
            // Bolds exactly the header row's span, from column 1 to the header count.
            sheet.Range(row, 1, row, headers.Count).Style.Font.Bold = true;
            row++;

            foreach (var s in ReportSampleOrder.InReportOrder(group))
            {
                scoresBySampleId.TryGetValue(s.Id, out var score);
                writeRow(sheet, row, s, score);
                row++;
            }
            // Leaves one empty row before the next group's key row.
            row++;
        }
        ReportLimitNotice.ApplyToSheet(sheet, freeEditionLimited);
        // Column widths are fitted last, so they account for every cell written above, including
        // anything the limit notice adds.
        sheet.Columns().AdjustToContents();
        wb.SaveAs(filePath);
    }

    /// <summary>
    /// Formats with at most one decimal, rounding to it, then turns a dot separator into a comma.
    /// For example, 87.25 gives "87,3" whether the current culture uses a dot or a comma.
    /// </summary>
    private static string FormatPoints(decimal points)
        => points.ToString("0.#").Replace('.', ',');

    /// <summary>
    /// Same rounding and comma as points, plus a degree sign. For example, 21.46 gives "21,5°" and
    /// 19.0 gives "19°". A missing value gives an empty cell.
    /// </summary>
    private static string FormatSugarContent(decimal? sugarContent)
        => sugarContent.HasValue
            ? sugarContent.Value.ToString("0.#").Replace('.', ',') + "°"
            : string.Empty;

    /// <summary>
    /// Spreadsheet variant without the comma replacement, so the decimal separator is whatever the
    /// current culture uses. The result is text with a degree sign, not a number.
    /// </summary>
    private static string FormatSugarContentXls(decimal? sugarContent)
        => sugarContent.HasValue
            ? sugarContent.Value.ToString("0.#") + "°"
            : string.Empty;
}
