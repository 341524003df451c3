/*
 * Lays out which tasters sit at which judging table, either as a two-column A4 PDF or as a flat
 * Excel sheet. For the PDF, assignments are grouped per committee, ordered by committee number and
 * dealt into columns. Each table block then lists its grape varieties, its average score and its
 * members, chairperson first. The Excel export writes one row per assignment in the same member
 * order. Both paths pass freeEditionLimited to ReportLimitNotice, and ExportPdf only builds the
 * document and writes it to disk.
 */
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WineScore.Data.Entities;

namespace WineScore.App.Services;

public static class CommitteeAssignmentExporter
{
    /// <summary>
    /// Number of side-by-side PDF columns; the tables-per-column count in BuildPdfDocument is
    /// derived from it.
    /// </summary>
    private const int ColumnCount = 2;

    public static void ExportPdf(
        string filePath,
        IReadOnlyList<KomiseDegustator> assignments,
        IReadOnlyDictionary<int, List<string>> varietiesByCommitteeId,
        IReadOnlyDictionary<int, decimal> averageScoresByCommitteeId,
        string exhibitionName,
        string organizerName,
        bool freeEditionLimited = false)
    {
        // isFreeEdition is not forwarded, so the header branding here always uses its default of
        // false.
        var document = BuildPdfDocument(
            assignments,
            varietiesByCommitteeId,
            averageScoresByCommitteeId,
            exhibitionName,
            organizerName,
            freeEditionLimited);
        document.GeneratePdf(filePath);
    }

    public static Document BuildPdfDocument(
        IReadOnlyList<KomiseDegustator> assignments,
        IReadOnlyDictionary<int, List<string>> varietiesByCommitteeId,
        IReadOnlyDictionary<int, decimal> averageScoresByCommitteeId,
        string exhibitionName,
        string organizerName,
        bool freeEditionLimited = false,
        bool isFreeEdition = false)
    {
        // Each committee object is taken from the first assignment of its group, so all
        // assignments of one CommitteeId are assumed to share it; an empty list gives no groups.
        var byCommittee = assignments
            .GroupBy(a => a.CommitteeId)
            .Select(g => (Committee: g.First().Committee, Members: g.ToList() as IReadOnlyList<KomiseDegustator>))
            .OrderBy(x => x.Committee.CommitteeNumber)
            .ToList();

        // Sloupcové pořadí: stoly 1..n ve dvou sloupcích — levý sloupec dostane stoly
        // 1..ceil(n/2), pravý zbytek až do n. Stůl nikdy nepřeskakuje strany mezi sloupci.
        var subtitle = ReportHeader.Build(exhibitionName, organizerName);
        // With 1 table, perColumn is ceil(1/2) = 1 and the second column is empty; with 0 tables,
        // perColumn is 0 and both columns are empty.
        var perColumn = (int)System.Math.Ceiling(byCommittee.Count / (double)ColumnCount);
        // Empty columns are dropped, so a single table gets one relative item spanning the full
        // width, and no tables leaves the row with no items.
        var columns = Enumerable.Range(0, ColumnCount)
            .Select(i => byCommittee.Skip(i * perColumn).Take(perColumn).ToList())
            .Where(c => c.Count > 0)
            .ToList();

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                ReportBranding.ApplyHeader(page.Header(), isFreeEdition, header =>
                {
                    header.Item().Text("Hodnotící komise u stolů").FontSize(18).Bold();
                    header.Item().Text(subtitle).FontSize(11).FontColor(Colors.Grey.Darken1);
                    ReportLimitNotice.ApplyToPdfHeader(header, freeEditionLimited);
                });
                page.Content().PaddingTop(10).Row(row =>
                {
                    foreach (var column in columns)
                    {
                        row.RelativeItem().PaddingRight(12).Column(columnContent =>
                        {
                            foreach (var (committee, groupAssignments) in column)
                            {
                                // EnsureSpace(60) pushes a table block to the next page when less
                                // than 60 points remain, so its heading is not left alone at a
                                // page bottom.
                                columnContent.Item().PaddingBottom(10).EnsureSpace(60).Column(stolBlock =>
                                {
                                    stolBlock.Item().Text($"Stůl {committee.CommitteeNumber}").FontSize(13).Bold();

                                    // The variety line is shown only when the committee has an
                                    // entry with at least one name.
                                    if (varietiesByCommitteeId.TryGetValue(committee.Id, out var grapes) && grapes.Count > 0)
                                    {
                                        stolBlock.Item().PaddingTop(2).Text(string.Join(", ", grapes))
                                            .FontSize(9).FontColor(Colors.Grey.Darken2).Italic();
                                    }

                                    if (averageScoresByCommitteeId.TryGetValue(committee.Id, out var avg))
                                    {
                                        // "0.#" keeps at most one decimal, e.g. 87.25 becomes
                                        // "87.3" and 90 becomes "90". The dot is then replaced so
                                        // a comma is printed whatever the current culture.
                                        stolBlock.Item().PaddingTop(2).Text($"Bodový průměr: {avg:0.#}".Replace('.', ',')).FontSize(9).Bold();
                                    }

                                    // Ordering by a descending bool puts true first, so the
                                    // chairperson leads and the others follow alphabetically.
                                    var members = groupAssignments
                                        .OrderByDescending(k => k.Role == CommitteeRole.Chairperson)
                                        .ThenBy(m => m.Degustator.Name)
                                        .ToList();

                                    // Only non-chair members consume degIndex. A chair plus three
                                    // tasters yields "Předseda stolu:", then "Degustátor 1:" to
                                    // "Degustátor 3:".
                                    int degIndex = 1;
                                    foreach (var a in members)
                                    {
                                        var label = a.Role == CommitteeRole.Chairperson ? "Předseda stolu:" : $"Degustátor {degIndex++}:";
                                        // A taster without a municipality gets an empty third
                                        // column instead of a null.
                                        var municipality = a.Degustator.Municipality?.Name ?? string.Empty;
                                        stolBlock.Item().PaddingTop(3).Row(memberRow =>
                                        {
                                            // The label gets a fixed 68-point width, and the
                                            // remaining width is split 1.3 : 1 between name and
                                            // municipality.
                                            memberRow.ConstantItem(68).Text(label).FontSize(9);
                                            memberRow.RelativeItem(1.3f).Text(a.Degustator.Name).FontSize(10);
                                            memberRow.RelativeItem().Text(municipality).FontSize(9).FontColor(Colors.Grey.Darken2);
                                        });
                                    }

                                    stolBlock.Item().PaddingTop(6).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten1);
                                });
                            }
                        });
                    }
                });
            });
        });
    }

    public static void Export(
        string filePath,
        IReadOnlyList<KomiseDegustator> assignments,
        IReadOnlyDictionary<int, List<string>> varietiesByCommitteeId,
        bool freeEditionLimited = false)
    {
        // The using declaration disposes the workbook after SaveAs at the end of the method.
        using var workbook = new XLWorkbook();
        var ws = workbook.Worksheets.Add("Hodnotící komise u stolů");

        var headers = new[] { "Stůl", "Jméno", "Předseda/Člen", "Odrůdy" };
        for (int c = 0; c < headers.Length; c++)
            ws.Cell(1, c + 1).Value = headers[c];

        // Uses the same member order as the PDF, but flattened across committees; column 1 tells
        // the tables apart.
        var sorted = assignments
            .OrderBy(a => a.Committee.CommitteeNumber)
            .ThenByDescending(a => a.Role == CommitteeRole.Chairperson)
            .ThenBy(a => a.Degustator.Name)
            .ToList();

        // Row 1 holds the headers, so data starts at row 2.
        int row = 2;
        foreach (var a in sorted)
        {
            // A committee without a varieties entry gets an empty cell in every one of its rows.
            var varietiesText = varietiesByCommitteeId.TryGetValue(a.CommitteeId, out var grapes)
                ? string.Join(", ", grapes)
                : string.Empty;
            ws.Cell(row, 1).Value = a.Committee.CommitteeNumber;
            ws.Cell(row, 2).Value = a.Degustator.Name;
            ws.Cell(row, 3).Value = a.Role == CommitteeRole.Chairperson ? "Předseda" : "Člen";
            ws.Cell(row, 4).Value = varietiesText;
            row++;
        }

        ws.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;
        ReportLimitNotice.ApplyToSheet(ws, freeEditionLimited);
        // Column widths are fitted only after all cells and the limit notice are written, so they
        // reflect the final content.
        ws.Columns().AdjustToContents();
        workbook.SaveAs(filePath);
    }
}
