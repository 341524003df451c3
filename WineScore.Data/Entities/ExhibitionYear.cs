/*
 * Holds one exhibition's settings: name, year, date, allowed point range and the thresholds for
 * variety winners, collections and young wines.
 */
namespace WineScore.Data.Entities;

public class ExhibitionYear
{
    public int         Id                               { get; set; }
    public string      Name                             { get; set; } = string.Empty;
    public int         Year                             { get; set; }
    public DateTime    Date                             { get; set; }
    public int         PointsMin                        { get; set; }
    /// <summary>
    /// The defaults give a range of 0 to 100, the same 100 that the OIV rubric's Excellent column
    /// sums to.
    /// </summary>
    public int         PointsMax                        { get; set; } = 100;
    public int         VarietyWinnerMinSampleCount                { get; set; } = 5;
    public int?        CollectionMinSampleCount                  { get; set; }
    public bool        IgnoreVintageForVarietyWinner            { get; set; }
    /// <summary>
    /// Sample.IsYoungWine compares vintages against this value with &gt;=, so the threshold year
    /// itself counts as young.
    /// </summary>
    public int         YoungWineVintageThreshold                { get; set; }
}
