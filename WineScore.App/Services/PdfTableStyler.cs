using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace WineScore.App.Services;

public static class PdfTableStyler
{
    /// <summary>
    /// Each side gets the same thickness, in QuestPDF's default unit.
    /// </summary>
    public static IContainer ApplyBorder(this IContainer container, PdfTableStyle style, float thickness = 0.5f)
    {
        // Striped draws no border and relies on row backgrounds. Any value outside the four named
        // styles falls back to a full border.
        return style switch
        {
            PdfTableStyle.Grid => container
                .Border(thickness),
            PdfTableStyle.Horizontal => container
                .BorderTop(thickness)
                .BorderBottom(thickness),
            PdfTableStyle.Vertical => container
                .BorderLeft(thickness)
                .BorderRight(thickness),
            PdfTableStyle.Striped => container,
            _ => container.Border(thickness),
        };
    }

    /// <summary>
    /// Applies alternating background colour for Striped style.
    /// Odd rows get a light grey background; even rows get none.
    /// For non-Striped styles returns the container unchanged.
    /// </summary>
    public static IContainer ApplyRowBackground(this IContainer container, PdfTableStyle style, int rowIndex)
    {
        // In C#, a negative odd index gives -1 here, so only odd indices of zero or above get
        // shaded. For example, 1 and 3 are shaded, but -1 is not.
        if (style != PdfTableStyle.Striped)
            return container;

        // Alternate: odd rows get light grey, even rows are transparent
        return rowIndex % 2 == 1
            ? container.Background(QuestPDF.Helpers.Colors.Grey.Lighten4)
            : container;
    }
}
