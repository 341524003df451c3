/*
 * A standalone text entry with an identity key and no relations.
 */
namespace WineScore.Data.Entities;

public class Note
{
    public int Id { get; set; }
    public string Text { get; set; } = string.Empty;
}
