namespace WineScore.LegacyImport
{
    /// <summary>
    /// Imported and skipped counts per table, with the messages logged during the run. A table that
    /// was not imported reports zero for both.
    /// </summary>
    public sealed record LegacyImportSummary(
        int WinemakersImported,
        int WinemakersSkipped,
        int DegustatorsImported,
        int DegustatorsSkipped,
        int NotesImported,
        int NotesSkipped,
        IReadOnlyList<string> Messages);
}
