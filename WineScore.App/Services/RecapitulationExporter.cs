/*
 * Builds a recapitulation of the samples: counts by wine colour and vintage, the average score and
 * the number of distinct grape varieties. It writes the result either as a QuestPDF A4 document or
 * as a ClosedXML worksheet. BuildLines computes every figure once into an ordered list of
 * label/value lines, and both outputs walk that list in the same order, so a line added there
 * appears in both. A line with an empty label is a spacer: the PDF renders it as a padded cell
 * spanning both columns, and the sheet renders it as a skipped row.
 */
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WineScore.Data.Entities;

namespace WineScore.App.Services;

/// <summary>
/// Rekapitulace vzorků do PDF (vektorový tisk) a Excelu — počty podle vzorků a barev vína.
/// </summary>
public static class RecapitulationExporter
{
    /// <summary>
    /// One row of the recapitulation; an empty Label marks a spacer row, and Emphasized switches
    /// both cells to bold and, in the PDF, to font size 11.
    /// </summary>
    private record Line(string Label, string Value, bool Emphasized = false);

    /// <summary>
    /// Returns the document without rendering it, so a caller can generate a file from it; the
    /// lines are computed before Document.Create, so the layout lambdas only read them.
    /// </summary>
    public static QuestPDF.Fluent.Document BuildPdfDocument(
        IReadOnlyList<Sample> samples, decimal? averagePoints, int youngWineVintageThreshold, string exhibitionName, string? organizerName = null,
        bool freeEditionLimited = false, bool isFreeEdition = false)
    {
        var lines = BuildLines(samples, averagePoints, youngWineVintageThreshold);

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(10));

                ReportBranding.ApplyHeader(page.Header(), isFreeEdition, header =>
                {
                    header.Item().Text(ReportHeader.Build(exhibitionName, organizerName)).FontSize(12).Bold();
                    header.Item().Text("REKAPITULACE").FontSize(16).Bold().Italic();
                    ReportLimitNotice.ApplyToPdfHeader(header, freeEditionLimited);
                });

                page.Content().PaddingTop(14).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The label column gets three quarters of the width and the value column
                        // one quarter.
                        columns.RelativeColumn(3);
                        columns.RelativeColumn(1);
                    });

                    foreach (var line in lines)
                    {
                        if (line.Label.Length == 0)
                        {
                            // oddělovač (volný řádek)
                            table.Cell().ColumnSpan(2).PaddingVertical(6);
                            continue;
                        }

                        // Each non-spacer line fills exactly two cells, which keeps the two-column
                        // table aligned row by row.
                        var labelCell = table.Cell().PaddingVertical(2).Text(line.Label).FontSize(line.Emphasized ? 11 : 10);
                        var valueCell = table.Cell().PaddingVertical(2).AlignRight().Text(line.Value).FontSize(line.Emphasized ? 11 : 10);

                        if (line.Emphasized)
                        {
                            labelCell.Bold();
                            valueCell.Bold();
                        }
                    }
                });
            });
        });
    }

    /// <summary>Exportuje rekapitulaci do PDF (vektorový text, vhodný pro tisk).</summary>
    public static void ExportPdf(
        string filePath, IReadOnlyList<Sample> samples, decimal? averagePoints, int youngWineVintageThreshold, string exhibitionName,
        string? organizerName = null, bool freeEditionLimited = false)
    {
        // isFreeEdition is not passed here, so the header branding is built with its default value
        // of false.
        BuildPdfDocument(samples, averagePoints, youngWineVintageThreshold, exhibitionName, organizerName, freeEditionLimited).GeneratePdf(filePath);
    }

    /// <summary>
    /// Writes the same lines to a single "Rekapitulace" sheet, with the label in column A and the
    /// value in column B, starting at row 1.
    /// </summary>
    public static void Export(string filePath, IReadOnlyList<Sample> samples, decimal? averagePoints, int youngWineVintageThreshold, bool freeEditionLimited = false)
    {
        var lines = BuildLines(samples, averagePoints, youngWineVintageThreshold);

        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Rekapitulace");

        var row = 1;
        foreach (var line in lines)
        {
            if (line.Label.Length == 0)
            {
                // The spacer leaves one empty row, so the average and the variety count start two
                // rows below the rosé line.
                row++;
                continue;
            }

            sheet.Cell(row, 1).Value = line.Label;
            sheet.Cell(row, 2).Value = line.Value;
            if (line.Emphasized)
            {
                sheet.Cell(row, 1).Style.Font.Bold = true;
                sheet.Cell(row, 2).Style.Font.Bold = true;
            }

            row++;
        }

        ReportLimitNotice.ApplyToSheet(sheet, freeEditionLimited);

        // Column widths are fitted only after every cell has been written.
        sheet.Columns().AdjustToContents();
        workbook.SaveAs(filePath);
    }

    private static List<Line> BuildLines(IReadOnlyList<Sample> samples, decimal? averagePoints, int youngWineVintageThreshold)
    {
        // A null grape variety or wine type makes the comparison false for every name.
        static bool Type(Sample s, string name) => s.GrapeVariety?.WineType?.Name == name;
        // Oranžové víno patří na stranu bílých, stejně jako v hlavním okně.
        static bool White(Sample s) => Type(s, "Bílé") || Type(s, "Oranžové");
        // A sample is young when its vintage is at least the threshold: with a threshold of 2023,
        // vintages 2023 and 2024 are young and 2022 is older.
        bool Young(Sample s) => s.WineVintage >= youngWineVintageThreshold;

        var whiteYoung = samples.Count(s => White(s) && Young(s));
        var whiteOlder = samples.Count(s => White(s) && !Young(s));
        var redYoung = samples.Count(s => Type(s, "Červené") && Young(s));
        var redOlder = samples.Count(s => Type(s, "Červené") && !Young(s));
        // Rosé is whatever is neither white nor red, so samples without a wine type, or with any
        // other type name, are counted here; the five colour counts therefore always add up to
        // CELKEM.
        var rose = samples.Count(s => !White(s) && !Type(s, "Červené"));
        // Samples with GrapeVarietyId 0 are left out, and each distinct id is counted once.
        var grapeVarietyCount = samples.Where(s => s.GrapeVarietyId != 0).Select(s => s.GrapeVarietyId).Distinct().Count();

        // The average is formatted with "0.#", which keeps at most one decimal, and any '.' is
        // then replaced with ','; so 85.47 becomes "85,5", 86.0 becomes "86", and a null average
        // shows "-".
        return
        [
            new Line("Počet vzorků", string.Empty, Emphasized: true),
            new Line("CELKEM", samples.Count.ToString(), Emphasized: true),
            new Line($"Bílá vína ročníku {youngWineVintageThreshold}", whiteYoung.ToString()),
            new Line("Bílá vína starších ročníků", whiteOlder.ToString()),
            new Line($"Červená vína ročníku {youngWineVintageThreshold}", redYoung.ToString()),
            new Line("Červená vína starších ročníků", redOlder.ToString()),
            new Line("Rosé a klaret", rose.ToString()),
            new Line(string.Empty, string.Empty),
            new Line("Bodový průměr všech vzorků", averagePoints.HasValue ? averagePoints.Value.ToString("0.#").Replace('.', ',') : "-", Emphasized: true),
            new Line("Počet odrůd", grapeVarietyCount.ToString(), Emphasized: true)
        ];
    }
}
