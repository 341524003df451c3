namespace WineScore.CsvImport;

/// <summary>
/// Mapování jednoho sloupce zdrojové tabulky na cílové pole databáze.
/// </summary>
/// <param name="SourceColumnIndex">Index sloupce ve zdrojové tabulce (od 0).</param>
/// <param name="DestinationKey">Klíč cílového pole (viz <see cref="ImportFields"/>).</param>
public sealed record ColumnMapping(int SourceColumnIndex, string DestinationKey);
