/*
 * Builds one-page QuestPDF documents showing a competition number in bold, either placed on an A4
 * sheet by top and left offsets or centred on a page sized to a single label.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;

namespace WineScore.App.Services;

public static class SingleLabelExporter
{
    public static Document BuildPdfDocument(string competitionNumber, float offsetTopMm, float offsetLeftMm, int fontSize)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.PageColor(Colors.White);
                // Only the top and left margins are set, so the two offsets move the text's
                // top-left corner on the sheet.
                page.MarginTop(offsetTopMm, QuestPDF.Infrastructure.Unit.Millimetre);
                page.MarginLeft(offsetLeftMm, QuestPDF.Infrastructure.Unit.Millimetre);
                
                page.Content().AlignLeft().AlignTop()
                    .Text(competitionNumber).Bold().FontSize(fontSize);
            });
        });
    }

    public static Document BuildDocumentForLabelPrinter(string competitionNumber, float widthMm, float heightMm, int fontSize)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // The page takes the label's size; with the 2 mm margin below, a 50 x 30 mm label
                // leaves a 46 x 26 mm area for the number.
                page.Size(widthMm, heightMm, QuestPDF.Infrastructure.Unit.Millimetre);
                page.PageColor(Colors.White);
                page.Margin(2, QuestPDF.Infrastructure.Unit.Millimetre);
                
                // LineHeight(1) makes the line height equal to the font size.
                page.Content().AlignCenter().AlignMiddle()
                    .Text(competitionNumber).Bold().FontSize(fontSize).LineHeight(1);
            });
        });
    }
}
