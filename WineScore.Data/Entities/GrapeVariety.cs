namespace WineScore.Data.Entities;

/// <summary>
/// A grape variety. The abbreviation starts every competition number of the variety, and the wine
/// type decides whether its samples count as white or red.
/// </summary>
public class GrapeVariety
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Abbreviation { get; set; } = string.Empty;
    public int WineTypeId { get; set; }
    public WineType? WineType { get; set; }
}
