namespace WineScore.Data.Entities;

/// <summary>
/// A winemaker who enters samples. Only the name is required; the municipality is optional.
/// </summary>
public class Winemaker
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Address { get; set; }
    public int? MunicipalityId { get; set; }
    public Municipality? Municipality { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Note { get; set; }
}
