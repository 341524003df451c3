using System.Globalization;

using ClosedXML.Excel;

namespace WineScore.App.Services;

/// <summary>
/// Writes a lookup grid to an .xlsx file, reusing the same <see cref="LookupColumn"/> definitions
/// and value converters as the on-screen DataGrid so the export matches what the user sees.
/// Every cell is written as text (through the column's converter when it has one). Column order
/// and headers come straight from the column definitions.
/// </summary>
public static class LookupExporter
{
    /// <summary>
    /// Columns map to sheet columns 1..N and items start on row 2 beneath the header row. Items are
    /// written in the given order.
    /// </summary>
    public static void Export(
        string filePath, string sheetName, IReadOnlyList<object> items, IReadOnlyList<LookupColumn> columns, bool freeEditionLimited = false)
    {
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add(sheetName);

        for (var col = 0; col < columns.Count; col++)
        {
            worksheet.Cell(1, col + 1).Value = columns[col].Header;
        }

        var row = 2;
        foreach (var item in items)
        {
            for (var col = 0; col < columns.Count; col++)
            {
                var column = columns[col];
                var raw = LookupValueAccessor.GetValue(item, column.BindingPath);
                // Converters receive the current culture so numbers and dates appear as on screen.
                object? cellValue = column.Converter is not null
                    ? column.Converter.Convert(raw, typeof(string), null, CultureInfo.CurrentCulture)
                    : raw;

                // A null value becomes an empty cell text rather than a missing cell.
                worksheet.Cell(row, col + 1).Value = cellValue?.ToString() ?? string.Empty;
            }

            row++;
        }

        // With zero columns this range has an end column of 0.
        worksheet.Range(1, 1, 1, columns.Count).Style.Font.Bold = true;
        ReportLimitNotice.ApplyToSheet(worksheet, freeEditionLimited);
        worksheet.Columns().AdjustToContents();
        workbook.SaveAs(filePath);
    }
}
