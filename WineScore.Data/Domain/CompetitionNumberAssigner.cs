using Microsoft.EntityFrameworkCore;

namespace WineScore.Data.Domain;

// Competition numbers are allocated per (exhibition year, grape variety) pool.
// The format is ABBREVIATION + SEQUENCE, e.g. "CHDB13" for the 13th Chardonnay sample in the current exhibition.
// The sequence is the maximum numeric suffix already used by any sample in the pool, plus one.
public static class CompetitionNumberAssigner
{
    /// <summary>
    /// A number counts only if it starts with the exact abbreviation (ordinal comparison) and has a
    /// numeric suffix. "CHDB3" and "CHDB12" give "CHDB13". An empty pool gives "CHDB1".
    /// </summary>
    public static string BuildNext(string abbreviation, IEnumerable<string> existingNumbersForSameVariety)
    {
        int max = 0;
        foreach (string number in existingNumbersForSameVariety)
        {
            // Skips numbers of other varieties whose abbreviation extends this one. With "CH", the
            // suffix of "CHDB5" is "DB5", which fails to parse and is ignored.
            if (number.Length <= abbreviation.Length || !number.StartsWith(abbreviation, StringComparison.Ordinal))
                continue;
            if (int.TryParse(number.AsSpan(abbreviation.Length), out int n))
                max = Math.Max(max, n);
        }
        return $"{abbreviation}{max + 1}";
    }

    // Assigns a CompetitionNumber to a sample. Respects the ExhibitionYearId + GrapeVarietyId pool:
    // the sample is numbered only within its own variety's sequence for this exhibition year.
    public static async Task AssignAsync(WineScoreDbContext db, Entities.Sample sample)
    {
        // Throws if the variety does not exist. Callers must set GrapeVarietyId first.
        string abbreviation = await db.GrapeVarieties
            .Where(v => v.Id == sample.GrapeVarietyId)
            .Select(v => v.Abbreviation)
            .FirstAsync();

        // Only numbers already in the database are read. Unsaved samples in the same pool are not
        // seen.
        List<string> existing = await db.Samples
            .Where(s => s.ExhibitionYearId == sample.ExhibitionYearId && s.GrapeVarietyId == sample.GrapeVarietyId)
            .Select(s => s.CompetitionNumber)
            .ToListAsync();

        sample.CompetitionNumber = BuildNext(abbreviation, existing);
    }
}
