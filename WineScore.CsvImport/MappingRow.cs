namespace WineScore.CsvImport;

/// <summary>
/// Jeden řádek mapování: sloupec zdroje a zvolené cílové pole.
/// </summary>
public sealed class MappingRow
{
    /// <summary>
    /// Index sloupce ve zdrojové tabulce (0-based).
    /// </summary>
    public required int SourceColumnIndex { get; init; }

    /// <summary>
    /// Název sloupce ve zdroji.
    /// </summary>
    public required string SourceColumn { get; init; }

    /// <summary>
    /// Zvolené cílové pole; null nebo <see cref="ImportFields.None"/> znamená
    /// preskočit tento sloupec.
    /// </summary>
    public DestinationField? SelectedField { get; set; }
}
