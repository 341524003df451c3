namespace WineScore.CsvImport;

/// <summary>
/// Načtená zdrojová tabulka - první řádek je záhlaví, zbytek jsou buňky.
/// </summary>
/// <param name="Headers">Názvy sloupců ze záhlaví zdroje.</param>
/// <param name="Rows">Datové řádky jako pole textových buněk.</param>
public sealed record SourceTable(
    IReadOnlyList<string> Headers,
    IReadOnlyList<string[]> Rows);
