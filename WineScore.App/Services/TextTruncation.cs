namespace WineScore.App.Services;

/// <summary>
/// Shortens long names for narrow PDF columns.
/// </summary>
public static class TextTruncation
{
    /// <summary>
    /// Text longer than <paramref name="max"/> characters is cut to max - 1 characters and ends with
    /// an ellipsis, so it is max characters long; shorter text and null come back unchanged.
    /// </summary>
    public static string? Truncate(string? text, int max) =>
        text is null || text.Length <= max ? text : text[..(max - 1)] + "…";
}
