/*
 * Holds a fixed ten-row scoring table. Each criterion gives the points for five levels, from
 * Excellent down to Insufficient. Picking one level per row yields a total between 40 and 100.
 */
namespace WineScore.Data.Domain;

public record OivCriterion(
    string Name,
    int Excellent,
    int VeryGood,
    int Good,
    int Satisfactory,
    int Insufficient);

public static class OivRubric
{
    /// <summary>
    /// The Excellent column sums to 100 (5+10+8+6+16+8+6+22+8+11) and the Insufficient column to
    /// 40.
    /// </summary>
    public static readonly IReadOnlyList<OivCriterion> Criteria =
    [
        new("Vzhled – čirost",     5,  4,  3,  2,  1),
        new("Vzhled – barva",      10, 8,  6,  4,  2),
        new("Vůně – intenzita",    8,  7,  6,  4,  2),
        new("Vůně – čistota",      6,  5,  4,  3,  2),
        new("Vůně – harmonie",     16, 14, 12, 10, 8),
        new("Chuť – intenzita",    8,  7,  6,  4,  2),
        new("Chuť – čistota",      6,  5,  4,  3,  2),
        new("Chuť – harmonie",     22, 19, 16, 13, 10),
        new("Chuť – perzistence",  8,  7,  6,  5,  4),
        new("Celkový dojem",       11, 10, 9,  8,  7),
    ];
}
