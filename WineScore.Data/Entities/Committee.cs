/*
 * Models a numbered tasting committee within one exhibition year, with its tasters and their roles
 * linked through join rows.
 */
namespace WineScore.Data.Entities;

public enum CommitteeRole { Member, Chairperson }

public enum TableColorCategory
{
    Empty = 0,
    White = 1,
    Red   = 2,
}

public class Committee
{
    public int Id { get; set; }
    public int ExhibitionYearId { get; set; }
    public ExhibitionYear ExhibitionYear { get; set; } = null!;
    public int CommitteeNumber { get; set; }
    /// <summary>
    /// Null means no manual colour has been chosen, while Empty is a separate, explicit value of 0.
    /// </summary>
    public TableColorCategory? ManualColor { get; set; }
    public ICollection<KomiseDegustator> KomiseDegustators { get; set; } = new List<KomiseDegustator>();
}
