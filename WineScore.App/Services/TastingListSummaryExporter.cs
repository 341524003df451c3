/*
 * Produces summary tasting sheets for each committee's table, as either a PDF with one A4 page per
 * committee or an Excel workbook with one worksheet per committee. Each sheet lists the
 * committee's samples and leaves the taster score and average columns empty. Both export paths
 * take committees in CommitteeNumber order and look up samples and tasters by committee Id, using
 * an empty list when a key is missing. Samples are ordered by SampleDisplayOrder and tasters by
 * OrderedTasters, so the taster order in the header columns matches the numbered list below the
 * table. ExportPdf only builds the document through BuildPdfDocument and writes it to disk.
 */
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WineScore.Data.Entities;
using WineScore.Data.Domain;

namespace WineScore.App.Services;

/// <summary>
/// Souhrnná tabulka všech vzorků na jednom stole (komise, vzorky, sloupce pro body per degustátor).
/// </summary>
public static class TastingListSummaryExporter
{
    /// <param name="showPredicate">Zda zahrnout sloupec s přívlastkem.</param>
    /// <param name="showSugar">Zda zahrnout sloupec s cukernatostí.</param>
    /// <param name="showNote">Zda zahrnout sloupec s poznámkou.</param>
    /// <param name="truncateLongNames">Zda zkracovat dlouhá pole.</param>
    /// <param name="tableStyle">Styl rámečků tabulky v PDF.</param>
    /// <param name="includeTasterColumns">Zda zahrnout sloupce pro body každého degustátora.</param>
    public static void ExportPdf(
        string filePath,
        IReadOnlyList<Committee> committees,
        IReadOnlyDictionary<int, List<Sample>> samplesByCommitteeId,
        IReadOnlyDictionary<int, List<KomiseDegustator>> tastersByCommitteeId,
        string exhibitionName,
        int youngWineVintageThreshold,
        string? organizerName = null,
        bool freeEditionLimited = false,
        bool showPredicate = true,
        bool showSugar = true,
        bool showNote = true,
        bool truncateLongNames = false,
        PdfTableStyle tableStyle = PdfTableStyle.Grid,
        bool includeTasterColumns = true)
    {
        // ExportPdf always passes isFreeEdition as false, so only callers of BuildPdfDocument can
        // set that header flag.
        var document = BuildPdfDocument(committees, samplesByCommitteeId, tastersByCommitteeId, exhibitionName, youngWineVintageThreshold,
            organizerName, freeEditionLimited, isFreeEdition: false, showPredicate, showSugar, showNote, truncateLongNames, tableStyle, includeTasterColumns);
        document.GeneratePdf(filePath);
    }

    /// <inheritdoc cref="ExportPdf"/>
    /// <param name="isFreeEdition">Zda jde o bezplatnou edici — předává se do záhlaví.</param>
    public static Document BuildPdfDocument(
        IReadOnlyList<Committee> committees,
        IReadOnlyDictionary<int, List<Sample>> samplesByCommitteeId,
        IReadOnlyDictionary<int, List<KomiseDegustator>> tastersByCommitteeId,
        string exhibitionName,
        int youngWineVintageThreshold,
        string? organizerName = null,
        bool freeEditionLimited = false,
        bool isFreeEdition = false,
        bool showPredicate = true,
        bool showSugar = true,
        bool showNote = true,
        bool truncateLongNames = false,
        PdfTableStyle tableStyle = PdfTableStyle.Grid,
        bool includeTasterColumns = true)
        => Document.Create(container =>
        {
            // Header cells on every page share this border width of 0.75 and the light grey
            // background.
            IContainer HeaderCell(IContainer c) => PdfTableStyler.ApplyBorder(c, tableStyle, 0.75f)
                .Background(Colors.Grey.Lighten3).Padding(3);

            // Each committee gets its own page, even with no samples; it then shows an empty table
            // plus the taster list.
            foreach (var committee in committees.OrderBy(c => c.CommitteeNumber))
            {
                var samples = samplesByCommitteeId.TryGetValue(committee.Id, out var s) ? s : new List<Sample>();
                var tasters = OrderedTasters(tastersByCommitteeId, committee.Id);

                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(30);
                    page.DefaultTextStyle(x => x.FontSize(9));

                    // The header content is passed as a callback, and ReportBranding also receives
                    // isFreeEdition. The limit notice is added under the title when
                    // freeEditionLimited is set.
                    ReportBranding.ApplyHeader(page.Header(), isFreeEdition, header =>
                    {
                        header.Item().Text(ReportHeader.Build(exhibitionName, organizerName))
                            .FontSize(13).Bold();
                        ReportLimitNotice.ApplyToPdfHeader(header, freeEditionLimited);
                    });

                    page.Content().PaddingTop(14).Column(content =>
                    {
                        content.Item().Row(row =>
                        {
                            row.RelativeItem().Text(includeTasterColumns ? "Souhrnná degustační listina" : "Zjednodušená souhrnná degustační listina")
                                .FontSize(15).Bold().Italic();
                            row.ConstantItem(120).AlignRight().Text($"Stůl č.: {committee.CommitteeNumber}")
                                .FontSize(12).Bold();
                        });

                        content.Item().PaddingTop(10).Table(table =>
                        {
                            // QuestPDF fills cells left to right, so every condition here must
                            // match the header cells and the body cells below in count and order.
                            // Otherwise values shift into the wrong columns. Example: no
                            // predicate, sugar shown, three tasters and a note gives 2+1+3+1+1 = 8
                            // columns.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(1.2f);
                                columns.RelativeColumn(0.9f);
                                if (showPredicate) columns.RelativeColumn(1.3f);
                                if (showSugar) columns.RelativeColumn(1.1f);
                                if (includeTasterColumns)
                                {
                                    foreach (var _ in tasters)
                                        columns.RelativeColumn(1.6f);
                                }
                                columns.RelativeColumn(1.1f);
                                if (showNote) columns.RelativeColumn(2.2f);
                            });

                            // MinHeight is only a minimum: truncated rows use 17 points and
                            // untruncated rows use 28, and longer wrapped text still makes a row
                            // taller.
                            var rowMinHeight = truncateLongNames ? 17 : 28;
                            var rowIndex = 0;

                            // The local function captures rowIndex, so each cell reads its current
                            // value when it is built. Incrementing rowIndex only after the whole
                            // row is added keeps one background per row for alternating styles.
                            IContainer BodyCell(IContainer c) => PdfTableStyler.ApplyRowBackground(PdfTableStyler.ApplyBorder(c, tableStyle, 0.75f), tableStyle, rowIndex)
                                .Padding(3).MinHeight(rowMinHeight);

                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCell).Text("Vzorek").Bold();
                                header.Cell().Element(HeaderCell).Text("Ročník").Bold();
                                if (showPredicate) header.Cell().Element(HeaderCell).Text("Přívl.").Bold();
                                if (showSugar) header.Cell().Element(HeaderCell).Text("Cukern.").Bold().FontSize(8);
                                if (includeTasterColumns)
                                {
                                    foreach (var t in tasters)
                                        header.Cell().Element(HeaderCell).Text(TextTruncation.Truncate(t.Degustator.Name, 12)).Bold().FontSize(7);
                                }
                                header.Cell().Element(HeaderCell).Text("Průměr").Bold();
                                if (showNote) header.Cell().Element(HeaderCell).Text("Poznámka").Bold();
                            });

                            // The Excel export uses the same display order, so both outputs list
                            // samples in the same sequence.
                            foreach (var sample in SampleDisplayOrder.InCommitteeDisplayOrder(samples))
                            {
                                // Vintages at or above the threshold count as young, and their
                                // vintage cell is left blank. For example, with a threshold of
                                // 2024, vintage 2024 shows nothing and 2023 shows "2023".
                                var isYoung = sample.WineVintage >= youngWineVintageThreshold;
                                var predicate = sample.WinePredicate?.Name ?? "-";
                                var note = sample.Note ?? string.Empty;
                                // Only the predicate (11 characters) and the note (20 characters)
                                // are truncated; the competition number is always shown in full.
                                if (truncateLongNames)
                                {
                                    predicate = TextTruncation.Truncate(predicate, 11);
                                    note = TextTruncation.Truncate(note, 20);
                                }

                                table.Cell().Element(BodyCell)
                                    .Text(sample.CompetitionNumber);
                                table.Cell().Element(BodyCell)
                                    .Text(isYoung ? string.Empty : sample.WineVintage.ToString());
                                if (showPredicate)
                                    table.Cell().Element(BodyCell)
                                        .Text(predicate);
                                if (showSugar)
                                    table.Cell().Element(BodyCell)
                                        .Text(sample.SugarContent.HasValue ? $"{sample.SugarContent:0.#}°" : "-");
                                if (includeTasterColumns)
                                {
                                    // One empty cell per taster, matching the taster columns
                                    // defined above.
                                    foreach (var _ in tasters)
                                        table.Cell().Element(BodyCell)
                                            .Text(string.Empty);
                                }
                                // The average column stays empty because no scores exist yet.
                                table.Cell().Element(BodyCell)
                                    .Text(string.Empty);
                                if (showNote)
                                    table.Cell().Element(BodyCell)
                                        .Text(note);

                                // Increments after all cells of the row so that BodyCell gives the
                                // whole row one background.
                                rowIndex++;
                            }
                        });

                        // The taster list below the table uses the same OrderedTasters order,
                        // numbered from 1, with the chairperson first.
                        content.Item().PaddingTop(24).Text("Degustační komise").Italic();
                        content.Item().PaddingTop(6).Column(list =>
                        {
                            var index = 1;
                            foreach (var k in tasters)
                            {
                                list.Item().PaddingBottom(14).Row(r =>
                                {
                                    r.ConstantItem(20).Text($"{index}.");
                                    r.ConstantItem(180).Text(k.Degustator.Name + (k.Role == CommitteeRole.Chairperson ? " (předseda)" : ""));
                                    // A horizontal line aligned to the row bottom fills the width
                                    // left after the number and the name.
                                    r.RelativeItem().AlignBottom().LineHorizontal(0.75f).LineColor(Colors.Grey.Darken1);
                                });
                                index++;
                            }
                        });
                    });
                });
            }
        });

    /// <summary>
    /// Excel version of the same sheet. Unlike the PDF, the vintage, predicate and sugar columns
    /// are always present, taster columns always appear with full names, and nothing is truncated.
    /// With splitSampleNumber, the first column holds only the parsed sequence number and a grape
    /// abbreviation column follows it.
    /// </summary>
    public static void Export(
        string filePath,
        IReadOnlyList<Committee> committees,
        IReadOnlyDictionary<int, List<Sample>> samplesByCommitteeId,
        IReadOnlyDictionary<int, List<KomiseDegustator>> tastersByCommitteeId,
        int youngWineVintageThreshold,
        bool freeEditionLimited = false,
        bool splitSampleNumber = false)
    {
        // The using declaration disposes the workbook after SaveAs at the end of the method.
        using var workbook = new XLWorkbook();

        foreach (var committee in committees.OrderBy(c => c.CommitteeNumber))
        {
            var samples = samplesByCommitteeId.TryGetValue(committee.Id, out var s) ? s : new List<Sample>();
            var tasters = OrderedTasters(tastersByCommitteeId, committee.Id);

            var worksheet = workbook.Worksheets.Add($"Stůl {committee.CommitteeNumber}");

            // The order of this header list must match the order of the col increments in the row
            // loop below.
            var headers = new List<string> { "Vzorek" };
            if (splitSampleNumber) headers.Add("Zkratka");
            headers.AddRange(new[] { "Ročník", "Přívlastek", "Cukernatost" });
            headers.AddRange(tasters.Select(k => k.Degustator.Name + (k.Role == CommitteeRole.Chairperson ? " (předseda)" : "")));
            headers.Add("Průměr");
            headers.Add("Poznámka");
            for (var c = 0; c < headers.Count; c++)
                worksheet.Cell(1, c + 1).Value = headers[c];

            var row = 2;
            foreach (var sample in SampleDisplayOrder.InCommitteeDisplayOrder(samples))
            {
                var isYoung = sample.WineVintage >= youngWineVintageThreshold;
                var col = 1;
                // With splitSampleNumber, the number comes from
                // SampleDisplayOrder.ParseSequenceNumber and the abbreviation goes in the extra
                // second column. A missing grape variety shows "-".
                worksheet.Cell(row, col++).Value = splitSampleNumber
                    ? SampleDisplayOrder.ParseSequenceNumber(sample.CompetitionNumber).ToString()
                    : sample.CompetitionNumber;
                if (splitSampleNumber)
                    worksheet.Cell(row, col++).Value = sample.GrapeVariety?.Abbreviation ?? "-";
                worksheet.Cell(row, col++).Value = isYoung ? string.Empty : sample.WineVintage.ToString();
                worksheet.Cell(row, col++).Value = sample.WinePredicate?.Name ?? "-";
                worksheet.Cell(row, col++).Value = sample.SugarContent.HasValue ? $"{sample.SugarContent:0.#}°" : "-";
                // Skips the taster columns so they stay empty. Example with three tasters and no
                // split: col goes from 5 to 8 here, the average increment makes it 9, and the note
                // lands in column 9 under "Poznámka".
                col += tasters.Count;
                col++; // průměr nelze počítat, zůstane prázdný
                // No increment is needed here because the note is the last column.
                worksheet.Cell(row, col).Value = sample.Note ?? string.Empty;
                row++;
            }

            // Bolds the header row across exactly as many columns as there are headers.
            worksheet.Range(1, 1, 1, headers.Count).Style.Font.Bold = true;
            ReportLimitNotice.ApplyToSheet(worksheet, freeEditionLimited);
            // Column widths are fitted to whatever the sheet holds at this point.
            worksheet.Columns().AdjustToContents();
        }

        // The file is written once, after every committee's worksheet has been added.
        workbook.SaveAs(filePath);
    }

    /// <summary>
    /// OrderByDescending on a bool puts true first, so the chairperson leads and the others follow
    /// by name. A missing committee Id gives an empty list, and a new list is always returned.
    /// </summary>
    private static List<KomiseDegustator> OrderedTasters(IReadOnlyDictionary<int, List<KomiseDegustator>> tastersByCommitteeId, int committeeId)
        => (tastersByCommitteeId.TryGetValue(committeeId, out var list) ? list : new List<KomiseDegustator>())
            .OrderByDescending(k => k.Role == CommitteeRole.Chairperson)
            .ThenBy(k => k.Degustator.Name)
            .ToList();
}
