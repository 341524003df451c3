using WineScore.Data.Entities;

namespace WineScore.Data.Domain;

// The canonical "display order" for samples within an exhibition: by variety (alphabetical by abbreviation), then
// by vintage (newest first), then by sequence number (taken from the digits embedded at the end of the
// CompetitionNumber, e.g. "CHDB" + 13 - NOT the whole number parsed as an integer, so "CHDB13" yields 13, not
// a huge number).
public static class SampleDisplayOrder
{
    /// <summary>
    /// The ordinal comparer puts samples with no loaded variety, where the abbreviation is null,
    /// first.
    /// </summary>
    public static IOrderedEnumerable<Sample> InCommitteeDisplayOrder(this IEnumerable<Sample> samples) =>
        samples
            .OrderBy(s => s.GrapeVariety?.Abbreviation, StringComparer.Ordinal)
            .ThenByDescending(s => s.WineVintage)
            .ThenBy(s => ParseSequenceNumber(s.CompetitionNumber));

    // "CHDB13" -> 13, "ISR2" -> 2, "BADC7" -> 7. Returns 0 if no digits are found at the end.
    public static int ParseSequenceNumber(string competitionNumber)
    {
        // Parsing starts at the first digit and runs to the end. "A1B2" returns 0 because "1B2"
        // does not parse, and an overflow also returns 0.
        int i = 0;
        while (i < competitionNumber.Length && !char.IsDigit(competitionNumber[i]))
            i++;
        return i < competitionNumber.Length && int.TryParse(competitionNumber.AsSpan(i), out int n) ? n : 0;
    }
}
