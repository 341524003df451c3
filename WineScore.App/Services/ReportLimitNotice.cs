using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;

namespace WineScore.App.Services;

/// <summary>
/// Zapracuje povinný nápis o zkušební (free) verzi do PDF i Excel výstupu.
/// </summary>
public static class ReportLimitNotice
{
    /// <summary>PDF: červený nápis v záhlaví sestavy.</summary>
    public static void ApplyToPdfHeader(ColumnDescriptor header, bool limited)
    {
        if (!limited)
            return;

        header.Item().PaddingTop(2).Text(SampleLimiter.FreeEditionNoticeText)
            .FontSize(8).Bold().FontColor(Colors.Red.Darken1);
    }

    /// <summary>
    /// Excel: vloží nad začátek listu dva řádky a do prvního z nich zapíše nápis.
    /// Posouvá tím veškeré existující řádky listu o dva níž.
    /// </summary>
    public static void ApplyToSheet(IXLWorksheet sheet, bool limited)
    {
        if (!limited)
            return;

        // Only row 1 gets the notice; row 2 stays blank as a gap above the shifted content.
        sheet.Row(1).InsertRowsAbove(2);
        var noticeCell = sheet.Cell(1, 1);
        noticeCell.Value = SampleLimiter.FreeEditionNoticeText;
        noticeCell.Style.Font.Bold = true;
        noticeCell.Style.Font.FontColor = XLColor.Red;
    }
}
