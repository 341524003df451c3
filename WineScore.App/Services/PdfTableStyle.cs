namespace WineScore.App.Services;

/// <summary>
/// Border style of PDF tables; Grid comes first, so it is the default of a new settings file.
/// </summary>
public enum PdfTableStyle
{
    Grid,
    Horizontal,
    Vertical,
    Striped,
}
