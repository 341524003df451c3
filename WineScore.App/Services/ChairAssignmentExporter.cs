/*
 * Writes a list of table chairs (name, municipality, color, table number) either as an A4 PDF
 * table or as an Excel worksheet. Both outputs sort rows by ascending table number, keep ties in
 * input order, and use the same five headings. The Poznámka column is never filled in either
 * output. BuildPdfDocument only builds the document, and ExportPdf renders it to a file.
 */
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace WineScore.App.Services;

public static class ChairAssignmentExporter
{
    public sealed record Row(string Name, string Municipality, string Color, int TableNumber);

    public static QuestPDF.Fluent.Document BuildPdfDocument(
        System.Collections.Generic.IReadOnlyList<Row> rows, string exhibitionName,
        string? organizerName = null, bool isFreeEdition = false,
        string reportTitle = "PŘEDSEDOVÉ STOLŮ")
    {
        // OrderBy is stable, so rows that share a table number keep their input order.
        var ordered = rows.OrderBy(r => r.TableNumber).ToList();

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30f);
                page.DefaultTextStyle(x => x.FontSize(9));

                ReportBranding.ApplyHeader(page.Header(), isFreeEdition, header =>
                {
                    header.Item().Text(ReportHeader.Build(exhibitionName, organizerName)).FontSize(12).Bold();
                    header.Item().Text(reportTitle).FontSize(15).Bold().Italic();
                });

                page.Content()
                    .PaddingTop(10)
                    .Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // The widths sum to 7.0, so the Stůl column gets 0.7/7 = 10% of the
                            // table width and Jméno gets 2.0/7, about 29%.
                            columns.RelativeColumn(0.7f);
                            columns.RelativeColumn(2.0f);
                            columns.RelativeColumn(1.5f);
                            columns.RelativeColumn(1.0f);
                            columns.RelativeColumn(1.8f);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderCell).Text("Stůl").Bold();
                            header.Cell().Element(HeaderCell).Text("Jméno").Bold();
                            header.Cell().Element(HeaderCell).Text("Obec").Bold();
                            header.Cell().Element(HeaderCell).Text("Barva").Bold();
                            header.Cell().Element(HeaderCell).Text("Poznámka").Bold();
                        });

                        // Each row adds exactly five cells, matching the five columns. A missing
                        // or extra cell would shift every later row.
                        foreach (var row in ordered)
                        {
                            table.Cell().Element(BodyCell).Text(row.TableNumber.ToString());
                            table.Cell().Element(BodyCell).Text(row.Name);
                            table.Cell().Element(BodyCell).Text(row.Municipality);
                            table.Cell().Element(BodyCell).Text(row.Color);
                            table.Cell().Element(BodyCell).Text("");
                        }
                    });
            });
        });

        static IContainer HeaderCell(IContainer c) =>
            c.Border(0.5f).Background(Colors.Grey.Lighten3).Padding(3);

        // Rows are at least 22 points tall, even when every cell, including the empty note, is
        // short.
        static IContainer BodyCell(IContainer c) =>
            c.Border(0.5f).Padding(4).MinHeight(22);
    }

    public static void ExportPdf(string filePath,
        System.Collections.Generic.IReadOnlyList<Row> rows, string exhibitionName, string? organizerName = null)
    {
        // The default isFreeEdition and reportTitle are used here; another title needs
        // BuildPdfDocument directly.
        BuildPdfDocument(rows, exhibitionName, organizerName).GeneratePdf(filePath);
    }

    public static void Export(
        string filePath,
        System.Collections.Generic.IReadOnlyList<Row> rows,
        string sheetName = "Předsedové stolů")
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(sheetName);

        string[] headers = ["Stůl", "Jméno", "Obec", "Barva", "Poznámka"];
        for (var i = 0; i < headers.Length; i++)
            ws.Cell(1, i + 1).Value = headers[i];

        // ClosedXML counts from 1, and row 1 holds the headers, so data starts at row 2.
        var r = 2;
        foreach (var row in rows.OrderBy(x => x.TableNumber))
        {
            // The table number is stored as a number, not text.
            ws.Cell(r, 1).Value = row.TableNumber;
            ws.Cell(r, 2).Value = row.Name;
            ws.Cell(r, 3).Value = row.Municipality;
            ws.Cell(r, 4).Value = row.Color;
            r++;
        }

        ws.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;
        // This runs after all values are written, so column widths fit the data as well as the
        // headers.
        ws.Columns().AdjustToContents();
        wb.SaveAs(filePath);
    }
}
