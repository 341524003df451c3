using WineScore.Data.Entities;

namespace WineScore.App.Services;

/// <summary>
/// Finds winemakers for a taster being registered, so a winemaker who also tastes can be created
/// as a taster with the winemaker's municipality.
/// </summary>
public static class WinemakerMunicipalityMatcher
{
    /// <summary>
    /// Winemakers whose name and municipality, joined by a space, contain the filter (ignoring
    /// case); a blank filter matches nobody.
    /// </summary>
    public static IReadOnlyList<Winemaker> FindMatches(IEnumerable<Winemaker> winemakers, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
            return [];

        return winemakers
            .Where(w => (w.Name + " " + w.Municipality?.Name).Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// The municipality of the one winemaker with exactly this name (ignoring case and surrounding
    /// spaces); null when no winemaker or more than one has the name.
    /// </summary>
    public static Municipality? FindUniqueMatch(IEnumerable<Winemaker> winemakers, string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        var matches = winemakers
            .Where(w => string.Equals(w.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToList();
        return matches.Count == 1 ? matches[0].Municipality : null;
    }
}
