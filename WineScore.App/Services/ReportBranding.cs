using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace WineScore.App.Services;

/// <summary>
/// Pomocné metody pro logo v hlavičce PDF výstupů free verze aplikace.
/// </summary>
public static class ReportBranding
{
    /// <summary>
    /// The logo column is a fixed 28 points wide, and the image is scaled to fit that width.
    /// </summary>
    private const float LogoWidth = 28;

    private static readonly string LogoPath = Path.Combine(
        AppContext.BaseDirectory,
        "Assets",
        "PRINTLOGO.png");

    /// <summary>
    /// Vlevo nechá běžný obsah hlavičky, vpravo zarovná logo do stejného řádku.
    /// </summary>
    public static void ApplyHeader(
        IContainer headerContainer,
        bool isFreeEdition,
        Action<ColumnDescriptor> buildContent)
    {
        // A missing logo file falls back to the plain header, so the export never tries to load an
        // absent image.
        if (!isFreeEdition || !File.Exists(LogoPath))
        {
            headerContainer.Column(buildContent);
            return;
        }

        // Text takes the remaining width and the logo stays on the same line at the right.
        headerContainer.Row(row =>
        {
            row.RelativeItem()
                .Column(buildContent);

            row.ConstantItem(LogoWidth)
                .AlignTop()
                .AlignRight()
                .Image(LogoPath)
                .FitWidth();
        });
    }
}
