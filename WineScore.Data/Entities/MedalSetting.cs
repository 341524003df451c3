/*
 * Defines a named medal band for one exhibition year as a range of points.
 */
namespace WineScore.Data.Entities;

public class MedalSetting
{
    public int          Id                 { get; set; }
    public int          ExhibitionYearId   { get; set; }
    public ExhibitionYear ExhibitionYear   { get; set; } = null!;

    public string       Name               { get; set; } = string.Empty;

    // Inclusive boundaries in points
    public int          PointsFrom         { get; set; }
    /// <summary>
    /// Both ends are inclusive, so a band from 85 to 89 covers both 85 and 89.
    /// </summary>
    public int          PointsTo           { get; set; }
}
