namespace WineScore.CsvImport;

/// <summary>
/// Parametry importu.
/// </summary>
/// <param name="Kind">Typ importovaných záznamů.</param>
/// <param name="Source">Načtený zdroj dat.</param>
/// <param name="Mappings">Mapování sloupců zdroje na cílová pole.</param>
/// <param name="OutputSqlitePath">Cesta k výstupnímu souboru .wsimport.</param>
public sealed record CsvImportOptions(
    ImportKind Kind,
    SourceTable Source,
    IReadOnlyList<ColumnMapping> Mappings,
    string OutputSqlitePath);
