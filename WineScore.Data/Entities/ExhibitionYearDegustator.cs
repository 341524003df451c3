/*
 * Join row registering one taster for one exhibition year by foreign keys.
 */
namespace WineScore.Data.Entities;

public class ExhibitionYearDegustator
{
    public int Id { get; set; }
    public int ExhibitionYearId { get; set; }
    public ExhibitionYear ExhibitionYear { get; set; } = null!;
    public int DegustatorId { get; set; }
    public Degustator Degustator { get; set; } = null!;
}
