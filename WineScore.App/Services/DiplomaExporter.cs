/*
 * Builds a PDF of diplomas with QuestPDF, giving each awarded row its own A5 landscape page, and
 * writes it to filePath. Each page stacks centred lines: a fixed heading, the exhibition name, the
 * winemaker, the grape variety with vintage, and the award text.
 */
using System.Collections.Generic;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WineScore.App.ViewModels;

namespace WineScore.App.Services;

public static class DiplomaExporter
{
    public static void Export(string filePath, IReadOnlyList<ScoreOverviewRow> awardedRows, string exhibitionName)
    {
        var document = Document.Create(container =>
        {
            foreach (var row in awardedRows)
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A5.Landscape());
                    page.Margin(30f, Unit.Point);
                    page.Content().Column(column =>
                    {
                        column.Spacing(6f, Unit.Point);
                        column.Item().AlignCenter().Text("DIPLOM").FontSize(28f).Bold();
                        column.Item().AlignCenter().Text(exhibitionName).FontSize(14f);
                        // A null winemaker name becomes empty text, so the line still takes its
                        // place.
                        column.Item().AlignCenter().PaddingTop(20f, Unit.Point).Text(row.WinemakerName ?? string.Empty).FontSize(20f).Bold();
                        column.Item().AlignCenter().Text($"{row.GrapeVarietyName} {row.WineVintage}").FontSize(16f);
                        column.Item().AlignCenter().PaddingTop(10f, Unit.Point).Text(row.AwardText).FontSize(18f).Bold();
                    });
                });
            }
        });

        // Rendering and writing the file happen in this call.
        document.GeneratePdf(filePath);
    }
}
