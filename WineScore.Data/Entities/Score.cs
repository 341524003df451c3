/*
 * Records the points one committee gave one sample, how they were entered, when and by whom.
 */
namespace WineScore.Data.Entities;

public enum EntryMethod { Manual, Calculated }

public class Score
{
    public int Id { get; set; }
    public int SampleId { get; set; }
    public Sample Sample { get; set; } = null!;
    public int CommitteeId { get; set; }
    public Committee Committee { get; set; } = null!;
    /// <summary>
    /// Points is a decimal, so MedalSuggestion compares it against integer band limits without
    /// rounding.
    /// </summary>
    public decimal Points { get; set; }
    public EntryMethod EntryMethod { get; set; }
    public DateTime Timestamp { get; set; }
    public string EnteredBy { get; set; } = string.Empty;
}
