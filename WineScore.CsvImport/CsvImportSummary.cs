namespace WineScore.CsvImport;

/// <summary>
/// Souhrn výsledku importu.
/// </summary>
/// <param name="Imported">Počet úspěšně uložených záznamů.</param>
/// <param name="Skipped">Počet přeskočených řádků.</param>
/// <param name="Messages">Zprávy k jednotlivým problémům.</param>
public sealed record CsvImportSummary(
    int Imported,
    int Skipped,
    IReadOnlyList<string> Messages);
