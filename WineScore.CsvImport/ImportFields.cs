namespace WineScore.CsvImport;

/// <summary>
/// Cílové pole importu s klíčem a popiskem do ComboBoxu.
/// </summary>
/// <param name="Key">Klíč pole (viz konstanty v <see cref="ImportFields"/>).</param>
/// <param name="Label">Popisek zobrazený v UI.</param>
public sealed record DestinationField(string Key, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// Definice cílových polí pro mapování sloupců.
/// </summary>
public static class ImportFields
{
    public const string None = "";
    public const string Name = "Name";
    public const string Address = "Address";
    public const string Municipality = "Municipality";
    public const string Phone = "Phone";
    public const string Email = "Email";
    public const string Note = "Note";
    public const string Preference = "Preference";
    public const string ExperienceLevel = "ExperienceLevel";

    private static readonly DestinationField Skip = new(None, "-- Nepoužívat --");

    /// <summary>
    /// Vrátí cílová pole pro daný typ importu.
    /// </summary>
    /// <param name="kind">Typ importu.</param>
    public static IReadOnlyList<DestinationField> For(ImportKind kind)
    {
        return kind switch
        {
            ImportKind.Winemaker =>
            [
                Skip,
                new DestinationField(Name, "Jméno *"),
                new DestinationField(Address, "Adresa"),
                new DestinationField(Municipality, "Obec"),
                new DestinationField(Phone, "Telefon"),
                new DestinationField(Email, "E-mail"),
                new DestinationField(Note, "Poznámka"),
            ],
            ImportKind.Degustator =>
            [
                Skip,
                new DestinationField(Name, "Jméno *"),
                new DestinationField(Municipality, "Obec"),
                new DestinationField(Preference, "Preference (Bílé/Červené)"),
                new DestinationField(ExperienceLevel, "Úroveň zkušenosti (1-5)"),
            ],
            ImportKind.Note => [Skip, new DestinationField(Name, "Text poznámky *")],
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }

    /// <summary>
    /// Odhadne cílové pole podle názvu sloupce ve zdroji.
    /// </summary>
    /// <param name="header">Název sloupce.</param>
    /// <param name="available">Dostupná cílová pole.</param>
    /// <param name="kind">Typ importu.</param>
    /// <returns>Cílové pole, nebo pole „Nepoužívat“ pokud nelze odhadnout.</returns>
    public static DestinationField GuessField(string header, IReadOnlyList<DestinationField> available, ImportKind kind)
    {
        // Matching is by substring on the lowercased, trimmed header.
        string value = header.Trim().ToLowerInvariant();

        if (kind == ImportKind.Note)
        {
            // For notes, any name- or text-like header maps to Name, since that is the only data
            // field.
            if (!Contains(value, "jmen", "jméno", "name", "poznám", "poznam", "note", "text"))
            {
                return Skip;
            }

            return Find(available, Name) ?? Skip;
        }

        // Checks run in this order and the first match wins; for example "Jméno hodnotitele" maps
        // to Name before any later rule is tested.
        if (Contains(value, "jmen", "jméno", "name")) return Find(available, Name) ?? Skip;
        if (Contains(value, "adres", "address")) return Find(available, Address) ?? Skip;
        if (Contains(value, "obec", "měst", "mesto", "city", "town")) return Find(available, Municipality) ?? Skip;
        // "tel" also matches any header containing those letters (such as "hodnotitele"), so this
        // rule must stay after the earlier, more specific ones, and where Phone is not offered the
        // later rules are still tried.
        if (Contains(value, "telefon", "phone", "tel") && Find(available, Phone) is { } phone) return phone;
        // Placed after the phone rule, so a header with both "tel" and "mail" maps to Phone.
        if (Contains(value, "mail")) return Find(available, Email) ?? Skip;
        if (Contains(value, "poznám", "poznam", "note")) return Find(available, Note) ?? Skip;
        if (Contains(value, "preferenc")) return Find(available, Preference) ?? Skip;
        // A suggested field missing from the given list falls back to Skip, as in all rules above.
        if (Contains(value, "zkušenost", "zkusenost", "úroveň", "uroven", "level")) return Find(available, ExperienceLevel) ?? Skip;

        return Skip;
    }

    /// <summary>
    /// Vrátí true pokud <paramref name="haystack"/> obsahuje některý z <paramref name="needles"/>.
    /// </summary>
    private static bool Contains(string haystack, params string[] needles)
    {
        // Case-sensitive ordinal-style check; the caller must lowercase the header first.
        return needles.Any(haystack.Contains);
    }

    /// <summary>
    /// Najde cílové pole podle klíče.
    /// </summary>
    private static DestinationField? Find(IReadOnlyList<DestinationField> available, string key)
    {
        return available.FirstOrDefault(f => f.Key == key);
    }
}
