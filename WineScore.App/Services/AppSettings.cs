/*
 * Holds the user's entry and export preferences and keeps them in a JSON file, by default
 * settings.json in the shared data folder. AppSettingsService reads the file once when it is
 * constructed and exposes that single instance as Current. Callers change its properties and call
 * Save to write it back indented.
 */
using System.IO;
using System.Text.Json;

namespace WineScore.App.Services;

/// <summary>
/// Properties missing from the file keep the initializers shown here, so EnterAdvancesToNextSample
/// stays true when absent.
/// </summary>
public sealed class AppSettings
{
    public bool OfferLabelPrintOnSampleEntry { get; set; } = false;
    /// <summary>Poslední otevřený ročník výstavy.</summary>
    public int? LastOpenedExhibitionYearId { get; set; }
    public bool SplitSampleNumberAndAbbreviation { get; set; }
    public bool EnterAdvancesToNextSample { get; set; } = true;
    public bool NewDegustatorAutoRegisters { get; set; } = true;
    public bool ScoreOverviewExportWithoutPoints { get; set; } = false;
    public bool ScoringSheetShowPredicate { get; set; } = false;
    public bool ScoringSheetShowNote { get; set; } = true;
    public bool TastingListSummaryShowPredicate { get; set; } = false;
    public bool TastingListSummaryShowSugar { get; set; } = false;
    public bool TastingListSummaryShowNote { get; set; } = true;
    public bool RankedByVarietyShowPredicate { get; set; } = true;
    public bool RankedByVarietyShowSugar { get; set; } = true;
    public bool RankedByVarietyShowNote { get; set; } = true;
    public bool RankedByMunicipalityShowSugar { get; set; } = true;
    public bool RankedByMunicipalityShowNote { get; set; } = true;
    public bool ExhibitorCatalogShowPredicate { get; set; } = true;
    public bool ExhibitorCatalogShowSugar { get; set; } = true;
    public bool ExhibitorCatalogShowNote { get; set; } = true;
    public bool VarietyWinnersShowPredicate { get; set; } = true;
    public bool VarietyWinnersShowNote { get; set; } = true;
    public bool CompleteSampleOverviewShowPredicate { get; set; } = true;
    public bool CompleteSampleOverviewShowSugar { get; set; } = true;
    public bool CompleteSampleOverviewShowNote { get; set; } = true;
    public bool TruncateLongNamesInPdfExports { get; set; }
    public PdfTableStyle PdfTableStyle { get; set; }
}

public sealed class AppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;

    public AppSettings Current { get; }

    public AppSettingsService(string? settingsPath = null)
    {
        _path = settingsPath ?? Path.Combine(AppPaths.DataDirectory, "settings.json");
        Current = Load();
    }

    private AppSettings Load()
    {
        // A missing file, unreadable text or invalid JSON all yield defaults, so a broken file is
        // overwritten on the next Save.
        if (!File.Exists(_path)) return new AppSettings();
        try
        {
            var json = File.ReadAllText(_path);
            // Default options are used here, so property names must match case exactly. A bare
            // null in the file also falls back to defaults.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch (Exception)
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        // Only the shared data folder is created, so a custom settings path must point into an
        // existing folder.
        Directory.CreateDirectory(AppPaths.DataDirectory);
        File.WriteAllText(_path, JsonSerializer.Serialize(Current, JsonOptions));
    }
}
