/*
 * A lookup of predicate names that each Sample references by id.
 */
namespace WineScore.Data.Entities;

public class WinePredicate
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
