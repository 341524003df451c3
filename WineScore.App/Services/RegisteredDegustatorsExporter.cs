/*
 * Builds the list of accepted tasters in two formats: an A4 PDF table through QuestPDF and an
 * Excel worksheet through ClosedXML. Both walk the given list in its own order. Each row holds the
 * registration order, name, municipality and a preference label from PreferenceLabel. Only the PDF
 * adds an empty note column and the optional logo header.
 */
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WineScore.Data.Entities;

namespace WineScore.App.Services;

/// <summary>
/// Export seznamu přijatých hodnotitelů (Degustators) s pořadím, jménem a obcí.
/// </summary>
public static class RegisteredDegustatorsExporter
{
    public static Document BuildPdfDocument(
        IReadOnlyList<Degustator> degustators,
        string exhibitionName,
        string? organizerName = null,
        bool isFreeEdition = false)
    {
        // Document.Create only records the layout; nothing is rendered until the caller generates
        // the PDF, as ExportPdf does.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(9));

                // The logo is added only when isFreeEdition is true and the logo file exists. The
                // first title line joins the non-blank exhibition and organizer names with " - ".
                ReportBranding.ApplyHeader(page.Header(), isFreeEdition, header =>
                {
                    header.Item().Text(ReportHeader.Build(exhibitionName, organizerName)).FontSize(12).Bold();
                    header.Item().Text("PŘÍCHOZÍ HODNOTITELÉ").FontSize(15).Bold().Italic();
                });

                page.Content().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Widths are relative and sum to 7.7, so the name column takes 2.2/7.7
                        // (about 29%) of the usable width and the order column about 9%.
                        columns.RelativeColumn(0.7f);
                        columns.RelativeColumn(2.2f);
                        columns.RelativeColumn(1.6f);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(2.0f);
                    });

                    // Header cells repeat at the top of each page when the table spans several
                    // pages.
                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderCell).Text("Poř.").Bold();
                        header.Cell().Element(HeaderCell).Text("Jméno").Bold();
                        header.Cell().Element(HeaderCell).Text("Obec").Bold();
                        header.Cell().Element(HeaderCell).Text("Preference").Bold();
                        header.Cell().Element(HeaderCell).Text("Poznámka").Bold();
                    });

                    // Nothing here sorts by RegistrationOrder. Five cells per taster fill exactly
                    // one table row.
                    foreach (var d in degustators)
                    {
                        table.Cell().Element(BodyCell).Text(d.RegistrationOrder.ToString());
                        table.Cell().Element(BodyCell).Text(d.Name);
                        table.Cell().Element(BodyCell).Text(d.Municipality?.Name);
                        table.Cell().Element(BodyCell).Text(PreferenceLabel(d.Preference));
                        // The note cell is always empty; BodyCell's minimum height keeps it a
                        // visible blank box.
                        table.Cell().Element(BodyCell).Text("");
                    }
                });
            });
        });
    }

    /// <summary>
    /// No edition flag is passed, so isFreeEdition stays false and this path never prints the logo.
    /// </summary>
    public static void ExportPdf(
        string filePath,
        IReadOnlyList<Degustator> degustators,
        string exhibitionName,
        string? organizerName = null)
        => BuildPdfDocument(degustators, exhibitionName, organizerName).GeneratePdf(filePath);

    /// <summary>
    /// The sheet has no note column and no logo. Headers go in row 1 and tasters start at row 2.
    /// </summary>
    public static void Export(string filePath, IReadOnlyList<Degustator> degustators)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Příchozí hodnotitelé");

        string[] headers = ["Pořadí", "Jméno", "Obec", "Preference"];
        for (var col = 0; col < headers.Length; col++)
            sheet.Cell(1, col + 1).Value = headers[col];

        var row = 2;
        foreach (var d in degustators)
        {
            // Written as a number rather than as text, so Excel sorts it numerically.
            sheet.Cell(row, 1).Value = d.RegistrationOrder;
            sheet.Cell(row, 2).Value = d.Name;
            sheet.Cell(row, 3).Value = d.Municipality?.Name;
            sheet.Cell(row, 4).Value = PreferenceLabel(d.Preference);
            row++;
        }

        // Autofit runs after the data and the bold header are in place, so widths fit every filled
        // row.
        sheet.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;
        sheet.Columns().AdjustToContents();

        workbook.SaveAs(filePath);
    }

    /// <summary>
    /// Any value other than White or Red maps to "Bez preference".
    /// </summary>
    private static string PreferenceLabel(TasterPreference preference)
        => preference switch
        {
            TasterPreference.White => "Bílá",
            TasterPreference.Red => "Červená",
            _ => "Bez preference"
        };

    private static IContainer HeaderCell(IContainer c)
        => c.Border(0.5f).Background(Colors.Grey.Lighten3).Padding(3);

    private static IContainer BodyCell(IContainer c)
        => c.Border(0.5f).Padding(4).MinHeight(22);
}
