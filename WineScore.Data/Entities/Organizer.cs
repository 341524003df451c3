/*
 * Holds the organiser's identity, address, optional licence data and label-printing settings, such
 * as the printer choice, label size and where a single label is placed.
 */
namespace WineScore.Data.Entities;

public class Organizer
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Address { get; set; }
    public int? MunicipalityId { get; set; }
    public Municipality? Municipality { get; set; }
    public bool IsRegistered { get; set; }
    public string? LicenseCode { get; set; }
    public string? LicenseMunicipalityText { get; set; }
    public int LastLabelCopyCount { get; set; } = 1;
    public bool UseLabelPrinter { get; set; }
    public string? LabelPrinterName { get; set; }
    public float? LabelPrinterHeightMm { get; set; }
    public float? LabelPrinterWidthMm { get; set; }
    public string? LabelPrinterSizePresetName { get; set; }
    /// <summary>
    /// Single labels default to 90 mm from the top and 150 mm from the left, with font size 48.
    /// </summary>
    public float SingleLabelOffsetTopMm { get; set; } = 90f;
    public float SingleLabelOffsetLeftMm { get; set; } = 150f;
    public int SingleLabelFontSize { get; set; } = 48;
}
