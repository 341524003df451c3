namespace WineScore.App.Services;

/// <summary>
/// Společná hlavička sestav: název výstavy + organizátor, oddělené pomlčkou.
/// </summary>
public static class ReportHeader
{
    public static string Build(string exhibitionName, string? organizerName)
    {
        // Null or blank parts are dropped. For example, "Fest" and null give "Fest", and two blank
        // parts give an empty string.
        var parts = new[] { exhibitionName, organizerName }
            .Where(s => !string.IsNullOrWhiteSpace(s));
        return string.Join(" - ", parts);
    }
}
