namespace WineScore.CsvImport;

/// <summary>
/// Typ importovaných záznamů.
/// </summary>
public enum ImportKind
{
    Winemaker,
    Degustator,
    Note,
}
