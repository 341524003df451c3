/*
 * Produces blank wine-scoring sheets for judging committees, either as a QuestPDF document or as a
 * ClosedXML workbook, with one page or worksheet per committee in ascending committee number. Both
 * paths take the committee list and a map from committee id to its samples, and a committee
 * missing from the map still gets a sheet with no sample rows. A pointsMax of exactly 20 selects
 * the compact 20-point layout, and any other value selects the 100-point layout with one column
 * per rubric criterion. Sample rows carry only identification data and note text, while every
 * score cell is left empty. ExportPdf delegates to BuildPdfDocument and then writes the result to
 * disk.
 */
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WineScore.Data.Domain;
using WineScore.Data.Entities;

namespace WineScore.App.Services;

public static class ScoringSheetExporter
{
    /// <summary>
    /// Grade labels, each paired with a selector that reads that grade's points from an
    /// OivCriterion. The 100-point PDF emits one reference row per entry, in this array's order.
    /// </summary>
    private static readonly (string Key, Func<OivCriterion, int> Get)[] Grades =
    [
        ("vynikající", c => c.Excellent),
        ("velmi dobré", c => c.VeryGood),
        ("dobré", c => c.Good),
        ("uspokojivé", c => c.Satisfactory),
        ("nedostatečné", c => c.Insufficient)
    ];

    /// <summary>
    /// Writes the PDF to filePath. It always passes isFreeEdition as false, so a caller that needs
    /// the free-edition header has to use BuildPdfDocument and generate the file itself.
    /// </summary>
    public static void ExportPdf(
        string filePath,
        IReadOnlyList<Committee> committees,
        IReadOnlyDictionary<int, List<Sample>> samplesByCommitteeId,
        string exhibitionName,
        int youngWineVintageThreshold,
        int pointsMax,
        string? organizerName = null,
        bool freeEditionLimited = false,
        bool showPredicate = true,
        bool showNote = true,
        bool truncateLongNames = false,
        PdfTableStyle tableStyle = PdfTableStyle.Grid)
    {
        var document = BuildPdfDocument(committees, samplesByCommitteeId, exhibitionName, youngWineVintageThreshold,
            pointsMax, organizerName, freeEditionLimited, isFreeEdition: false, showPredicate, showNote, truncateLongNames, tableStyle);
        document.GeneratePdf(filePath);
    }

    /// <summary>
    /// Builds the document without writing it, one page per committee. Each page is handed to the
    /// layout builder that matches the scale.
    /// </summary>
    public static Document BuildPdfDocument(
        IReadOnlyList<Committee> committees,
        IReadOnlyDictionary<int, List<Sample>> samplesByCommitteeId,
        string exhibitionName,
        int youngWineVintageThreshold,
        int pointsMax,
        string? organizerName = null,
        bool freeEditionLimited = false,
        bool isFreeEdition = false,
        bool showPredicate = true,
        bool showNote = true,
        bool truncateLongNames = false,
        PdfTableStyle tableStyle = PdfTableStyle.Grid)
    {
        // Only exactly 20 selects the 20-point builder, so for example 100, 50 or 0 all produce
        // the 100-point sheet.
        var use20PointScale = pointsMax == 20;

        return Document.Create(container =>
        {
            foreach (var committee in committees.OrderBy(c => c.CommitteeNumber))
            {
                // A committee with no entry in the map gets an empty list, so its page still shows
                // the header, the title row and, in the 100-point layout, the grade reference
                // rows.
                var samples = samplesByCommitteeId.TryGetValue(committee.Id, out var list)
                    ? list
                    : [];

                if (use20PointScale)
                {
                    Build20PointPage(container, committee, samples, exhibitionName, youngWineVintageThreshold,
                        organizerName, freeEditionLimited, isFreeEdition, showPredicate, showNote, truncateLongNames, tableStyle);
                }
                else
                {
                    Build100PointPage(container, committee, samples, exhibitionName, youngWineVintageThreshold,
                        organizerName, freeEditionLimited, isFreeEdition, showPredicate, showNote, truncateLongNames, tableStyle);
                }
            }
        });
    }

    /// <summary>
    /// Lays out one A4 page with a small base font, so that sixteen columns can fit across it. The
    /// table starts with a two-row header that groups the nine sensory sub-criteria, then five
    /// grade reference rows, then one row per sample.
    /// </summary>
    private static void Build100PointPage(
        IDocumentContainer container,
        Committee committee,
        List<Sample> samples,
        string exhibitionName,
        int youngWineVintageThreshold,
        string? organizerName,
        bool freeEditionLimited,
        bool isFreeEdition,
        bool showPredicate,
        bool showNote,
        bool truncateLongNames,
        PdfTableStyle tableStyle)
    {
        container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(24);
            page.DefaultTextStyle(x => x.FontSize(7));

            // The callback composes the exhibition title line and the optional limit notice inside
            // the header area that ReportBranding sets up.
            ReportBranding.ApplyHeader(page.Header(), isFreeEdition, header =>
            {
                header.Item().Text(text => text
                    .Span(ReportHeader.Build(exhibitionName, organizerName))
                    .FontSize(12).Bold());
                ReportLimitNotice.ApplyToPdfHeader(header, freeEditionLimited);
            });

            page.Content().PaddingTop(10).Column(content =>
            {
                content.Item().Row(row =>
                {
                    row.RelativeItem().Text(text => text
                        .Span("Bodovací listina pro hodnocení vín")
                        .Bold()
                        .FontSize(13)
                        .Italic());
                    // A fixed-width right-hand slot keeps the table number aligned, whatever the
                    // length of the title on its left.
                    row.ConstantItem(100).AlignRight().Text(text => text
                        .Span($"Stůl č.: {committee.CommitteeNumber}")
                        .Bold()
                        .FontSize(11));
                });

                content.Item().PaddingTop(8).Table(table =>
                {
                    // Number of leading identification columns (sample, variety, vintage and the
                    // optional predicate), so 3 or 4. The grade label in each reference row spans
                    // exactly these.
                    var labelColumns = 3 + (showPredicate ? 1 : 0);

                    // The column count must match the cells added per row: 3 identification
                    // columns, an optional predicate column, nine criterion columns, overall
                    // impression, sum and an optional note. That gives 14 to 16 columns.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.3f);
                        columns.RelativeColumn(1f);
                        columns.RelativeColumn(0.8f);
                        if (showPredicate)
                        {
                            columns.RelativeColumn(1f);
                        }
                        for (var i = 0; i < 9; i++)
                        {
                            columns.RelativeColumn(0.75f);
                        }
                        columns.RelativeColumn(0.9f);
                        columns.RelativeColumn(0.9f);
                        if (showNote)
                        {
                            columns.RelativeColumn(1.8f);
                        }
                    });

                    // Truncated text fits on one line, so rows can be shorter: 13 points instead
                    // of the 22 that leave room for wrapped names.
                    var rowMinHeight = truncateLongNames ? 13f : 22f;
                    // Row counter passed to ApplyRowBackground through the BodyCell closures. It
                    // is only incremented in the sample loop, after each sample's cells have been
                    // added, so the grade reference rows are built before any increment.
                    var rowIndex = 0;

                    IContainer HeaderCell(IContainer c) =>
                        PdfTableStyler.ApplyBorder(c, tableStyle, 0.5f)
                            .Background(Colors.Grey.Lighten3)
                            .Padding(2).AlignCenter().AlignMiddle();

                    // Centred body cell. BodyCellLeft below is identical except that it omits
                    // AlignCenter, for text read from the left, such as sample numbers, labels and
                    // notes.
                    IContainer BodyCell(IContainer c) =>
                        PdfTableStyler.ApplyRowBackground(PdfTableStyler.ApplyBorder(c, tableStyle, 0.5f), tableStyle, rowIndex)
                            .Padding(2)
                            .MinHeight(rowMinHeight)
                            .AlignCenter();

                    IContainer BodyCellLeft(IContainer c) =>
                        PdfTableStyler.ApplyRowBackground(PdfTableStyler.ApplyBorder(c, tableStyle, 0.5f), tableStyle, rowIndex)
                            .Padding(2)
                            .MinHeight(rowMinHeight);

                    // Cells with RowSpan(2) fill both header rows. The only free slots left in the
                    // second header row are the nine under the Vzhled, Vůně and Chuť groups, whose
                    // spans of 2, 3 and 4 add up to nine.
                    table.Cell().RowSpan(2).Element(HeaderCell).Text("Vzorek").Bold();
                    table.Cell().RowSpan(2).Element(HeaderCell).Text("Odrůda").Bold();
                    table.Cell().RowSpan(2).Element(HeaderCell).Text("Ročník").Bold();
                    if (showPredicate)
                    {
                        table.Cell().RowSpan(2).Element(HeaderCell).Text("Přívl.").Bold();
                    }
                    table.Cell().ColumnSpan(2).Element(HeaderCell).Text("Vzhled").Bold();
                    table.Cell().ColumnSpan(3).Element(HeaderCell).Text("Vůně").Bold();
                    table.Cell().ColumnSpan(4).Element(HeaderCell).Text("Chuť").Bold();
                    table.Cell().RowSpan(2).Element(HeaderCell).Text("Celk. dojem").Bold();
                    table.Cell().RowSpan(2).Element(HeaderCell).Text("Součet").Bold();
                    if (showNote)
                    {
                        table.Cell().RowSpan(2).Element(HeaderCell).Text("Poznámka").Bold();
                    }

                    // Exactly nine sub-headers, filling those nine free slots left to right in the
                    // order of the group spans.
                    string[] subHeaders = ["čirost", "barva", "intenzita", "čistota", "harmonie", "intenzita", "čistota", "harmonie", "perzist."];
                    foreach (var sub in subHeaders)
                    {
                        table.Cell().Element(HeaderCell).Text(sub).FontSize(6);
                    }

                    // Reference rows: the grade label spans the identification columns. Criteria 0
                    // to 8 fill the nine sub-columns, criterion 9 fills the overall-impression
                    // column, and the sum over every entry of OivRubric.Criteria fills the sum
                    // column. Indexing up to 9 needs at least ten criteria.
                    foreach (var (key, get) in Grades)
                    {
                        table.Cell().ColumnSpan((uint)labelColumns).Element(BodyCellLeft).AlignRight()
                            .Text(key).Italic().FontSize(6);

                        for (var i = 0; i < 9; i++)
                        {
                            table.Cell().Element(BodyCell).Text(get(OivRubric.Criteria[i]).ToString()).FontSize(6);
                        }

                        // Criterion 9 is placed under the overall-impression heading, which sits
                        // outside the grouped criterion columns.
                        table.Cell().Element(BodyCell).Text(get(OivRubric.Criteria[9]).ToString()).FontSize(6);
                        // The Sum uses the same selector, so it is the total a wine would score
                        // with every criterion at this grade.
                        table.Cell().Element(BodyCell)
                            .Text(OivRubric.Criteria.Sum(get).ToString()).Bold().FontSize(6);
                        if (showNote)
                        {
                            // An empty note cell completes the row, so the next row starts back in
                            // the first column instead of shifting.
                            table.Cell().Element(BodyCellLeft).Text(string.Empty);
                        }
                    }

                    // Sample rows follow the order returned by
                    // SampleDisplayOrder.InCommitteeDisplayOrder, not the order of the list passed
                    // in.
                    foreach (var sample in SampleDisplayOrder.InCommitteeDisplayOrder(samples))
                    {
                        // A sample counts as young when its vintage is at or above the threshold,
                        // and its vintage cell is then left blank. With a threshold of 2024, a
                        // vintage of 2024 prints nothing and 2023 prints "2023".
                        var isYoung = sample.WineVintage >= youngWineVintageThreshold;
                        // A missing variety or predicate is shown as "-", while a missing note
                        // stays empty.
                        var variety = sample.GrapeVariety?.Name ?? "-";
                        var predicate = sample.WinePredicate?.Name ?? "-";
                        var note = sample.Note ?? string.Empty;
                        // The limits of 10, 10 and 18 are tuned to the narrow 100-point columns.
                        // The 20-point layout uses 12, 9 and 20.
                        if (truncateLongNames)
                        {
                            variety = TextTruncation.Truncate(variety, 10);
                            predicate = TextTruncation.Truncate(predicate, 10);
                            note = TextTruncation.Truncate(note, 18);
                        }

                        table.Cell().Element(BodyCellLeft).Text(sample.CompetitionNumber);
                        table.Cell().Element(BodyCell).Text(variety);
                        table.Cell().Element(BodyCell).Text(isYoung ? string.Empty : sample.WineVintage.ToString());
                        if (showPredicate)
                        {
                            table.Cell().Element(BodyCell).Text(predicate);
                        }
                        // Ten empty cells cover the nine sub-criteria plus overall impression, and
                        // the cell after the loop is the empty sum.
                        for (var i = 0; i < 10; i++)
                        {
                            table.Cell().Element(BodyCell).Text(string.Empty);
                        }
                        table.Cell().Element(BodyCell).Text(string.Empty);
                        if (showNote)
                        {
                            table.Cell().Element(BodyCellLeft).Text(note);
                        }
                        // Incremented after the row's cells are added, so the next sample's cells
                        // receive the next index for row-background styling.
                        rowIndex++;
                    }
                });
            });
        });
    }

    /// <summary>
    /// Lays out one A4 page with a larger font and margins, and a single-row header of five score
    /// columns. The predicate comes before the vintage here, which is the reverse of the 100-point
    /// layout.
    /// </summary>
    private static void Build20PointPage(
        IDocumentContainer container,
        Committee committee,
        List<Sample> samples,
        string exhibitionName,
        int youngWineVintageThreshold,
        string? organizerName,
        bool freeEditionLimited,
        bool isFreeEdition,
        bool showPredicate,
        bool showNote,
        bool truncateLongNames,
        PdfTableStyle tableStyle)
    {
        container.Page(page =>
        {
            page.Size(PageSizes.A4);
            // With only 8 to 10 columns, the page can afford a wider margin than the 100-point
            // sheet.
            page.Margin(30);
            page.DefaultTextStyle(x => x.FontSize(9));

            ReportBranding.ApplyHeader(page.Header(), isFreeEdition, header =>
            {
                header.Item().Text(text => text
                    .Span(ReportHeader.Build(exhibitionName, organizerName))
                    .FontSize(13).Bold());
                ReportLimitNotice.ApplyToPdfHeader(header, freeEditionLimited);
            });

            page.Content().PaddingTop(14).Column(content =>
            {
                content.Item().Row(row =>
                {
                    row.RelativeItem().Text(text => text
                        .Span("Bodovací listina pro hodnocení vín")
                        .Bold()
                        .FontSize(15)
                        .Italic());
                    row.ConstantItem(120).AlignRight().Text(text => text
                        .Span($"Stůl č.: {committee.CommitteeNumber}")
                        .Bold()
                        .FontSize(12));
                });

                content.Item().PaddingTop(10).Table(table =>
                {
                    // Columns are sample, variety, optional predicate, vintage, four partial
                    // scores, the total and an optional note, so 8 to 10 in all.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(1.1f);
                        if (showPredicate)
                        {
                            columns.RelativeColumn(0.9f);
                        }
                        columns.RelativeColumn(0.9f);
                        columns.RelativeColumn(1f);
                        columns.RelativeColumn(1f);
                        columns.RelativeColumn(1f);
                        columns.RelativeColumn(1.4f);
                        columns.RelativeColumn(1f);
                        if (showNote)
                        {
                            columns.RelativeColumn(2f);
                        }
                    });

                    // Shorter rows when text is truncated to one line, and taller rows for
                    // wrapping: 17 points against 28.
                    var rowMinHeight = truncateLongNames ? 17f : 28f;
                    var rowIndex = 0;

                    IContainer HeaderCell(IContainer c) =>
                        PdfTableStyler.ApplyBorder(c, tableStyle, 0.75f).Background(Colors.Grey.Lighten3).Padding(3);

                    // Declared through table.Header, so QuestPDF repeats this header row on each
                    // page the table flows onto. The 100-point table puts its headers in ordinary
                    // rows instead.
                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderCell).Text("Vzorek").Bold();
                        header.Cell().Element(HeaderCell).Text("Odrůda").Bold();
                        if (showPredicate)
                        {
                            header.Cell().Element(HeaderCell).Text("Přívl.").Bold();
                        }
                        header.Cell().Element(HeaderCell).Text("Ročník").Bold();
                        header.Cell().Element(HeaderCell).Text("Vzhled (0-2)").FontSize(7).Bold();
                        header.Cell().Element(HeaderCell).Text("Barva (0-2)").FontSize(7).Bold();
                        header.Cell().Element(HeaderCell).Text("Vůně (0-4)").FontSize(7).Bold();
                        header.Cell().Element(HeaderCell).Text("Chuť a celk. dojem (0-12)").FontSize(7).Bold();
                        header.Cell().Element(HeaderCell).Text("Celkem (0-20)").FontSize(7).Bold();
                        if (showNote)
                        {
                            header.Cell().Element(HeaderCell).Text("Poznámka").Bold();
                        }
                    });

                    foreach (var sample in SampleDisplayOrder.InCommitteeDisplayOrder(samples))
                    {
                        var isYoung = sample.WineVintage >= youngWineVintageThreshold;
                        var variety = sample.GrapeVariety?.Name ?? "-";
                        var predicate = sample.WinePredicate?.Name ?? "-";
                        var note = sample.Note ?? string.Empty;
                        if (truncateLongNames)
                        {
                            variety = TextTruncation.Truncate(variety, 12);
                            predicate = TextTruncation.Truncate(predicate, 9);
                            note = TextTruncation.Truncate(note, 20);
                        }

                        // Declared inside the loop and capturing rowIndex. Unlike the 100-point
                        // body cells it does not centre its content.
                        IContainer BodyCell(IContainer c) =>
                            PdfTableStyler.ApplyRowBackground(PdfTableStyler.ApplyBorder(c, tableStyle, 0.75f), tableStyle, rowIndex)
                                .Padding(3)
                                .MinHeight(rowMinHeight);

                        table.Cell().Element(BodyCell).Text(sample.CompetitionNumber);
                        table.Cell().Element(BodyCell).Text(variety);
                        if (showPredicate)
                        {
                            table.Cell().Element(BodyCell).Text(predicate);
                        }
                        table.Cell().Element(BodyCell).Text(isYoung ? string.Empty : sample.WineVintage.ToString());
                        // Five empty cells: appearance, colour, aroma, the taste and
                        // overall-impression score, and the total.
                        table.Cell().Element(BodyCell).Text(string.Empty);
                        table.Cell().Element(BodyCell).Text(string.Empty);
                        table.Cell().Element(BodyCell).Text(string.Empty);
                        table.Cell().Element(BodyCell).Text(string.Empty);
                        table.Cell().Element(BodyCell).Text(string.Empty);
                        if (showNote)
                        {
                            table.Cell().Element(BodyCell).Text(note);
                        }
                        // Advances the background index once per sample row.
                        rowIndex++;
                    }
                });
            });
        });
    }

    /// <summary>
    /// Writes an Excel workbook with one worksheet per committee. Each sheet has its headers in row
    /// 1 and samples from row 2 down. Unlike the PDF, the predicate and note columns are always
    /// included, and no values are truncated.
    /// </summary>
    public static void Export(
        string filePath,
        IReadOnlyList<Committee> committees,
        IReadOnlyDictionary<int, List<Sample>> samplesByCommitteeId,
        int youngWineVintageThreshold,
        int pointsMax,
        bool freeEditionLimited = false,
        bool splitSampleNumber = false)
    {
        var use20PointScale = pointsMax == 20;

        using var workbook = new XLWorkbook();

        foreach (var committee in committees.OrderBy(c => c.CommitteeNumber))
        {
            var samples = samplesByCommitteeId.TryGetValue(committee.Id, out var list)
                ? list
                : [];
            // The sheet is named after the committee number. Worksheet names must be unique within
            // a workbook.
            var worksheet = workbook.Worksheets.Add($"Stůl {committee.CommitteeNumber}");

            // The column order mirrors the matching PDF layout: the 20-point list has the
            // predicate before the vintage, and the 100-point list has the vintage before the
            // predicate.
            List<string> headers = use20PointScale
                ?
                [
                    "Vzorek", "Odrůda", "Přívlastek", "Ročník", "Vzhled (0-2)", "Barva (0-2)",
                    "Vůně (0-4)", "Chuť a celk. dojem (0-12)", "Celkem (0-20)", "Poznámka"
                ]
                :
                [
                    "Vzorek", "Odrůda", "Ročník", "Přívlastek", "Vzhled – čirost", "Vzhled – barva",
                    "Vůně – intenzita", "Vůně – čistota", "Vůně – harmonie",
                    "Chuť – intenzita", "Chuť – čistota", "Chuť – harmonie", "Chuť – perzistence",
                    "Celkový dojem", "Součet", "Poznámka"
                ];

            // In split mode a second column is inserted. The first column then holds the parsed
            // sequence number, and the new column holds the variety abbreviation.
            if (splitSampleNumber)
            {
                headers.Insert(1, "Zkratka");
            }

            for (var column = 0; column < headers.Count; column++)
            {
                worksheet.Cell(1, column + 1).Value = headers[column];
            }

            var row = 2;
            foreach (var sample in SampleDisplayOrder.InCommitteeDisplayOrder(samples))
            {
                var isYoung = sample.WineVintage >= youngWineVintageThreshold;

                var col = 1;
                // col++ returns the current column and then advances it, so each write lands in
                // the next column.
                worksheet.Cell(row, col++).Value = splitSampleNumber
                    ? SampleDisplayOrder.ParseSequenceNumber(sample.CompetitionNumber).ToString()
                    : sample.CompetitionNumber;
                if (splitSampleNumber)
                {
                    worksheet.Cell(row, col++).Value = sample.GrapeVariety?.Abbreviation ?? "-";
                }
                if (use20PointScale)
                {
                    worksheet.Cell(row, col++).Value = sample.GrapeVariety?.Name ?? "-";
                    worksheet.Cell(row, col++).Value = sample.WinePredicate?.Name ?? "-";
                    worksheet.Cell(row, col++).Value = isYoung ? string.Empty : sample.WineVintage.ToString();
                    // Skips the five empty score columns to land on the note column. Without
                    // split, col is 5 after four writes and becomes 10, matching the 10th header.
                    // With split it goes from 6 to 11.
                    col += 5;
                    worksheet.Cell(row, col).Value = sample.Note ?? string.Empty;
                }
                else
                {
                    worksheet.Cell(row, col++).Value = sample.GrapeVariety?.Name ?? "-";
                    worksheet.Cell(row, col++).Value = isYoung ? string.Empty : sample.WineVintage.ToString();
                    worksheet.Cell(row, col++).Value = sample.WinePredicate?.Name ?? "-";
                    // Skips the eleven empty score columns (nine criteria, overall impression and
                    // sum). Col goes from 5 to 16, matching the 16th header, or from 6 to 17 in
                    // split mode.
                    col += 11;
                    worksheet.Cell(row, col).Value = sample.Note ?? string.Empty;
                }

                row++;
            }

            // Only the header cells are bolded, using the final header count that includes any
            // inserted column.
            worksheet.Range(1, 1, 1, headers.Count).Style.Font.Bold = true;
            ReportLimitNotice.ApplyToSheet(worksheet, freeEditionLimited);
            // Runs after all rows are written, so the column widths account for both headers and
            // sample values.
            worksheet.Columns().AdjustToContents();
        }

        // The workbook is saved once, after all sheets are built. The using declaration disposes
        // it when the method exits.
        workbook.SaveAs(filePath);
    }

}
