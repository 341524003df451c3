namespace WineScore.App.Services;

/// <summary>
/// Imported and skipped counts per kind of a .wsimport file, with the messages of the run. A kind
/// that was not imported reports zero for both.
/// </summary>
public sealed record LegacyStagingImportSummary(
    int WinemakersImported,
    int WinemakersSkipped,
    int DegustatorsImported,
    int DegustatorsSkipped,
    int NotesImported,
    int NotesSkipped,
    IReadOnlyList<string> Messages);
