/*
 * Models one entered wine sample: its exhibition year, winemaker, variety, vintage, predicate,
 * residual sugar category, competition number and optional committee.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace WineScore.Data.Entities;

public class Sample
{
    public int Id { get; set; }
    public int ExhibitionYearId { get; set; }
    public ExhibitionYear ExhibitionYear { get; set; } = null!;
    public int WinemakerId { get; set; }
    public Winemaker Winemaker { get; set; } = null!;
    public int GrapeVarietyId { get; set; }
    public GrapeVariety GrapeVariety { get; set; } = null!;
    public int WineVintage { get; set; }
    public decimal? SugarContent { get; set; }
    public int WinePredicateId { get; set; }
    public WinePredicate WinePredicate { get; set; } = null!;
    public int ResidualSugarId { get; set; }
    public ResidualSugar ResidualSugar { get; set; } = null!;
    public string? Note { get; set; }
    /// <summary>
    /// Stays empty until a number is assigned; numbers are the variety abbreviation followed by a
    /// sequence, as in CHDB13.
    /// </summary>
    public string CompetitionNumber { get; set; } = string.Empty;
    public int? CommitteeId { get; set; }
    public Committee? Committee { get; set; }

    /// <summary>
    /// Null when ExhibitionYear isn't loaded; otherwise true for a vintage at or after the
    /// threshold. For example, a threshold of 2023 makes 2023 young and 2022 not.
    /// </summary>
    [NotMapped]
    public bool? IsYoungWine => ExhibitionYear is null ? null : (WineVintage >= ExhibitionYear.YoungWineVintageThreshold);
}
