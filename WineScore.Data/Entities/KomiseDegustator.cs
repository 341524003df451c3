/*
 * Join row placing one taster on one committee; Role stays Member unless it is set to Chairperson.
 */
namespace WineScore.Data.Entities;

public class KomiseDegustator
{
    public int Id { get; set; }
    public int CommitteeId { get; set; }
    public Committee Committee { get; set; } = null!;
    public int DegustatorId { get; set; }
    public Degustator Degustator { get; set; } = null!;
    public CommitteeRole Role { get; set; } = CommitteeRole.Member;
}
