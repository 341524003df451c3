namespace WineScore.LegacyImport
{
    /// <summary>
    /// What to import from the folder of Paradox tables, and the .wsimport file to write.
    /// </summary>
    public sealed record LegacyImportOptions(
        string BdeFolderPath,
        string OutputSqlitePath,
        bool ImportWinemakers,
        bool ImportDegustators,
        bool ImportNotes);
}
