/*
 * Builds a complete overview of wine samples, with the winemaker's contact details, the wine's
 * details and the score, either as a QuestPDF document or as a ClosedXML workbook. Both paths put
 * the samples in ReportSampleOrder.InReportOrder order. Both look up each sample's
 * ScoreOverviewRow by sample Id and write one row per sample, leaving points and award blank when
 * no score exists. ExportPdf only forwards to BuildPdfDocument and renders the result to a file.
 * Export writes the spreadsheet directly. The predicate, sugar and note columns can be switched
 * off in the PDF only, while the spreadsheet always has them and can add an abbreviation column.
 */
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WineScore.App.ViewModels;
using WineScore.Data.Domain;
using WineScore.Data.Entities;

namespace WineScore.App.Services;

public static class CompleteSampleOverviewExporter
{
    public static Document BuildPdfDocument(
        IReadOnlyList<Sample> samples,
        IReadOnlyDictionary<int, ScoreOverviewRow> scoresBySampleId,
        string exhibitionName,
        string? organizerName = null,
        bool freeEditionLimited = false,
        bool isFreeEdition = false,
        bool showPredicate = true,
        bool showSugar = true,
        bool showNote = true,
        bool truncateLongNames = false,
        PdfTableStyle tableStyle = PdfTableStyle.Grid)
    {
        // The order is fixed once, when BuildPdfDocument is called, rather than inside the compose
        // callbacks, so the body loop walks a ready list.
        var ordered = ReportSampleOrder.InReportOrder(samples).ToList();

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(20);
                page.DefaultTextStyle(x => x.FontSize(7));

                // ReportBranding receives isFreeEdition and wraps the header. The callback
                // supplies the exhibition/organizer line, the report title and, when
                // freeEditionLimited is set, the limit notice.
                ReportBranding.ApplyHeader(page.Header(), isFreeEdition, header =>
                {
                    header.Item().Text(ReportHeader.Build(exhibitionName, organizerName)).FontSize(12).Bold();
                    header.Item().Text("Kompletní přehled vzorků").FontSize(14).Bold().Italic();
                    ReportLimitNotice.ApplyToPdfHeader(header, freeEditionLimited);
                });

                page.Content().PaddingTop(8).Table(table =>
                {
                    // QuestPDF fills table cells left to right, so the column definitions, the
                    // header cells and the body cells must list the same columns in the same
                    // order. The same three flags switch columns in all three places, giving 13 to
                    // 16 columns. Widths are relative shares of the landscape page width.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.2f); // Vzorek
                        columns.RelativeColumn(1.8f); // Vinar
                        columns.RelativeColumn(1.6f); // Adresa
                        columns.RelativeColumn(1.2f); // Obec
                        columns.RelativeColumn(1.1f); // Telefon
                        columns.RelativeColumn(1.5f); // Email
                        columns.RelativeColumn(1.5f); // Odruda
                        columns.RelativeColumn(0.9f); // Typ
                        columns.RelativeColumn(0.7f); // Rocnik
                        if (showPredicate)
                        {
                            columns.RelativeColumn(1.1f); // Predicate
                        }
                        if (showSugar)
                        {
                            columns.RelativeColumn(0.9f); // Sugar content
                        }
                        columns.RelativeColumn(1.0f); // Residual
                        columns.RelativeColumn(0.6f); // Table
                        columns.RelativeColumn(0.7f); // Points
                        columns.RelativeColumn(1.0f); // Award
                        if (showNote)
                        {
                            columns.RelativeColumn(1.6f); // Poznamka
                        }
                    });

                    // Truncated text fits on one line, so rows can be lower: 13 points with
                    // truncation and 22 points without.
                    var rowMinHeight = truncateLongNames ? 13f : 22f;
                    // Counts body rows so PdfTableStyler.ApplyRowBackground can style each row by
                    // its position. It increases once per sample, after all of that sample's
                    // cells.
                    var rowIndex = 0;
                    table.Header(header =>
                    {
                        // The header order here must match the column definitions above. A cell
                        // added or removed without its column would shift every cell after it.
                        header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("Vzorek").Bold();
                        header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("Vinař").Bold();
                        header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("Adresa").Bold();
                        header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("Obec").Bold();
                        header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("Telefon").Bold();
                        header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("E-mail").Bold();
                        header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("Odrůda").Bold();
                        header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("Typ vína").Bold();
                        header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("Ročník").Bold();
                        if (showPredicate)
                        {
                            header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("Přívlastek").Bold();
                        }
                        if (showSugar)
                        {
                            header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("Cukernatost").Bold();
                        }
                        header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("Zbytkový cukr").Bold();
                        header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("Stůl").Bold();
                        header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("Body").Bold();
                        header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("Ocenění").Bold();
                        if (showNote)
                        {
                            header.Cell().Element(c => ApplyHeaderCell(c, tableStyle)).Text("Poznámka").Bold();
                        }
                    });

                    foreach (var sample in ordered)
                    {
                        // When the sample has no score, score stays null and the points and award
                        // cells come out empty.
                        scoresBySampleId.TryGetValue(sample.Id, out var score);
                        var winemaker = sample.Winemaker?.Name;
                        var address = sample.Winemaker?.Address;
                        var municipality = sample.Winemaker?.Municipality?.Name;
                        var email = sample.Winemaker?.Email;
                        var variety = sample.GrapeVariety?.Name;
                        var predicate = sample.WinePredicate?.Name;
                        var award = score?.AwardText;
                        var note = sample.Note;

                        // The limits are the maximum lengths passed to TextTruncation.Truncate for
                        // each text. Number, phone, wine type, vintage and the numeric columns are
                        // never shortened.
                        if (truncateLongNames)
                        {
                            winemaker = TextTruncation.Truncate(winemaker, 20);
                            address = TextTruncation.Truncate(address, 18);
                            municipality = TextTruncation.Truncate(municipality, 13);
                            email = TextTruncation.Truncate(email, 16);
                            variety = TextTruncation.Truncate(variety, 16);
                            predicate = TextTruncation.Truncate(predicate, 11);
                            award = TextTruncation.Truncate(award, 10);
                            note = TextTruncation.Truncate(note, 18);
                        }

                        table.Cell().Element(c => ApplyBodyCell(c, rowIndex)).Text(sample.CompetitionNumber);
                        table.Cell().Element(c => ApplyBodyCell(c, rowIndex)).Text(winemaker);
                        table.Cell().Element(c => ApplyBodyCell(c, rowIndex)).Text(address);
                        table.Cell().Element(c => ApplyBodyCell(c, rowIndex)).Text(municipality);
                        table.Cell().Element(c => ApplyBodyCell(c, rowIndex)).Text(sample.Winemaker?.Phone);
                        table.Cell().Element(c => ApplyBodyCell(c, rowIndex)).Text(email);
                        table.Cell().Element(c => ApplyBodyCell(c, rowIndex)).Text(variety);
                        table.Cell().Element(c => ApplyBodyCell(c, rowIndex)).Text(sample.GrapeVariety?.WineType?.Name);
                        table.Cell().Element(c => ApplyBodyCell(c, rowIndex)).Text(sample.WineVintage.ToString());
                        if (showPredicate)
                        {
                            table.Cell().Element(c => ApplyBodyCell(c, rowIndex)).Text(predicate);
                        }
                        if (showSugar)
                        {
                            // The "0.#" format drops a trailing zero and keeps one decimal, so
                            // 21.0 prints as "21°" and 19.5 as "19.5°". A null value gives an
                            // empty cell.
                            table.Cell().Element(c => ApplyBodyCell(c, rowIndex))
                                .Text(sample.SugarContent.HasValue ? $"{sample.SugarContent:0.#}°" : string.Empty);
                        }
                        table.Cell().Element(c => ApplyBodyCell(c, rowIndex)).Text(sample.ResidualSugar?.Name);
                        // A sample without a committee yields null here, so the table cell stays
                        // blank.
                        table.Cell().Element(c => ApplyBodyCell(c, rowIndex)).Text(sample.Committee?.CommitteeNumber.ToString());
                        // The points are formatted with one optional decimal, and any '.' is then
                        // replaced with ',', so 87.5 shows as "87,5" and 88 as "88" regardless of
                        // the culture's separator.
                        table.Cell().Element(c => ApplyBodyCell(c, rowIndex))
                            .Text(score == null ? string.Empty : score.Points.ToString("0.#").Replace('.', ','));
                        table.Cell().Element(c => ApplyBodyCell(c, rowIndex)).Text(award);
                        if (showNote)
                        {
                            table.Cell().Element(c => ApplyBodyCell(c, rowIndex)).Text(note);
                        }

                        // Must run after every cell of the row, so all of a sample's cells get the
                        // same row index.
                        rowIndex++;
                    }

                    // The return only ends the table's statements. The local functions below stay
                    // callable above it because C# local functions are in scope across the whole
                    // enclosing block.
                    return;

                    // Header cells get a border for the chosen style, a light grey background and
                    // 2 points of padding. They have no minimum height, so the header row stays as
                    // short as its text allows.
                    IContainer ApplyHeaderCell(IContainer container, PdfTableStyle style) =>
                        PdfTableStyler.ApplyBorder(container, style)
                            .Background(Colors.Grey.Lighten3)
                            .Padding(2);

                    // Body cells get the border first and then the row background, which depends
                    // on the style and the row index. Padding and the minimum height from
                    // rowMinHeight come last, so every body row is at least 13 or 22 points tall.
                    IContainer ApplyBodyCell(IContainer container, int row) =>
                        PdfTableStyler.ApplyRowBackground(PdfTableStyler.ApplyBorder(container, tableStyle), tableStyle, row)
                            .Padding(2)
                            .MinHeight(rowMinHeight);
                });
            });
        });
    }

    /// <summary>
    /// Always passes isFreeEdition as false, so the branding header gets that value on this path.
    /// freeEditionLimited is still forwarded, so the limit notice can still appear.
    /// </summary>
    public static void ExportPdf(
        string filePath,
        IReadOnlyList<Sample> samples,
        IReadOnlyDictionary<int, ScoreOverviewRow> scoresBySampleId,
        string exhibitionName,
        string? organizerName = null,
        bool freeEditionLimited = false,
        bool showPredicate = true,
        bool showSugar = true,
        bool showNote = true,
        bool truncateLongNames = false,
        PdfTableStyle tableStyle = PdfTableStyle.Grid)
    {
        BuildPdfDocument(samples, scoresBySampleId, exhibitionName, organizerName, freeEditionLimited, isFreeEdition: false,
                showPredicate, showSugar, showNote, truncateLongNames, tableStyle)
            .GeneratePdf(filePath);
    }

    public static void Export(
        string filePath,
        IReadOnlyList<Sample> samples,
        IReadOnlyDictionary<int, ScoreOverviewRow> scoresBySampleId,
        bool freeEditionLimited = false,
        bool splitSampleNumber = false)
    {
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Kompletní přehled vzorků");
        // "Zkratka" goes in as the second column only when the sample number is split. The row
        // loop below writes its values in exactly this order.
        var headers = new List<string> { "Vzorek" };
        if (splitSampleNumber)
        {
            headers.Add("Zkratka");
        }
        headers.AddRange(new[]
        {
            "Vinař", "Adresa", "Obec", "Telefon", "E-mail", "Odrůda", "Typ vína", "Ročník", "Přívlastek", "Cukernatost", "Zbytkový cukr",
            "Stůl", "Body", "Ocenění", "Poznámka"
        });

        // ClosedXML rows and columns start at 1, so the header fills row 1 from column 1.
        for (var i = 0; i < headers.Count; i++)
        {
            worksheet.Cell(1, i + 1).Value = headers[i];
        }

        var row = 2;
        foreach (var sample in ReportSampleOrder.InReportOrder(samples))
        {
            scoresBySampleId.TryGetValue(sample.Id, out var score);
            var col = 1;
            // When split, the number column holds only the sequence number that
            // SampleDisplayOrder.ParseSequenceNumber reads from CompetitionNumber. The grape
            // variety abbreviation goes next, with "-" when none is set. When not split, the full
            // CompetitionNumber is written.
            worksheet.Cell(row, col++).Value = splitSampleNumber
                ? SampleDisplayOrder.ParseSequenceNumber(sample.CompetitionNumber).ToString()
                : sample.CompetitionNumber;
            if (splitSampleNumber)
            {
                worksheet.Cell(row, col++).Value = sample.GrapeVariety?.Abbreviation ?? "-";
            }
            worksheet.Cell(row, col++).Value = sample.Winemaker?.Name;
            worksheet.Cell(row, col++).Value = sample.Winemaker?.Address;
            worksheet.Cell(row, col++).Value = sample.Winemaker?.Municipality?.Name;
            worksheet.Cell(row, col++).Value = sample.Winemaker?.Phone;
            worksheet.Cell(row, col++).Value = sample.Winemaker?.Email;
            worksheet.Cell(row, col++).Value = sample.GrapeVariety?.Name;
            worksheet.Cell(row, col++).Value = sample.GrapeVariety?.WineType?.Name;
            // The vintage and the committee number are written as values, not formatted text, so
            // the sheet keeps them numeric.
            worksheet.Cell(row, col++).Value = sample.WineVintage;
            worksheet.Cell(row, col++).Value = sample.WinePredicate?.Name;
            // The sugar column is formatted with "0.#" and the degree sign, as in the PDF.
            worksheet.Cell(row, col++).Value = sample.SugarContent.HasValue ? $"{sample.SugarContent:0.#}°" : string.Empty;
            worksheet.Cell(row, col++).Value = sample.ResidualSugar?.Name;
            worksheet.Cell(row, col++).Value = sample.Committee?.CommitteeNumber;
            // Points go in as a double so the sheet can calculate with them. Unlike the PDF, no
            // comma replacement happens, and the display separator is left to the spreadsheet. A
            // missing score becomes an empty string.
            worksheet.Cell(row, col++).Value = score == null ? string.Empty : (double)score.Points;
            worksheet.Cell(row, col++).Value = score?.AwardText;
            // The note is the last column, so col is not increased. At this point col equals
            // headers.Count, which keeps the body in step with the header list.
            worksheet.Cell(row, col).Value = sample.Note;
            row++;
        }

        // Bolds only the header cells actually written, from column 1 to headers.Count, whichever
        // of the two layouts is used.
        worksheet.Range(1, 1, 1, headers.Count).Style.Font.Bold = true;
        ReportLimitNotice.ApplyToSheet(worksheet, freeEditionLimited);
        // Column widths are fitted after every value and the limit notice have been written, so
        // the widths take all of that content into account.
        worksheet.Columns().AdjustToContents();
        // The workbook is saved to the file here and then disposed by the using declaration when
        // the method returns.
        workbook.SaveAs(filePath);
    }
}
