namespace WineScore.App
{
    /// <summary>
    /// Settings for single label mode: offsets, font size and label printer pick.
    /// </summary>
    public sealed record SingleLabelSettings(
        float OffsetTopMm,
        float OffsetLeftMm,
        int FontSize,
        bool UseLabelPrinter,
        string? LabelPrinterName,
        float? LabelPrinterHeightMm,
        float? LabelPrinterWidthMm,
        string? LabelPrinterSizePresetName);
}
