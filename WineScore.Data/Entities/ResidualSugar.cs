namespace WineScore.Data.Entities;

/// <summary>
/// A residual sugar category; SortOrder gives the order in pickers, the first being the default.
/// </summary>
public class ResidualSugar
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}
