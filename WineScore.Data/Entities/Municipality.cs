/*
 * Stores a municipality name with an optional postal code.
 */
namespace WineScore.Data.Entities;

public class Municipality
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? PostalCode { get; set; }
}
