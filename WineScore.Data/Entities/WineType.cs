/*
 * A lookup table holding a wine type name and its key.
 */
namespace WineScore.Data.Entities;

public class WineType
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
