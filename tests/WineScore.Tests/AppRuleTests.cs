/*
 * Checks two small app rules on objects in memory. One rule shortens text to a character limit.
 * The other, the winemaker matcher, suggests winemakers from a fragment of a name or town, and
 * returns a municipality only when a full name belongs to exactly one winemaker.
 */
using WineScore.App.Services;
using WineScore.Data.Entities;

namespace WineScore.Tests;

public class AppRuleTests
{
    [Fact]
    public void TruncationKeepsShortTextAndCutsLongTextToTheLimit()
    {
        Assert.Null(TextTruncation.Truncate(null, 5));
        Assert.Equal("Pálava", TextTruncation.Truncate("Pálava", 6));
        // With a limit of 6 the result is five kept characters plus the ellipsis, so the ellipsis
        // counts toward the limit; text of exactly 6 comes back unchanged.
        Assert.Equal("Rulan…", TextTruncation.Truncate("Rulandské šedé", 6));
    }

    [Fact]
    public void WinemakerMatcherSuggestsByNameAndTownAndFindsAUniqueNamesMunicipality()
    {
        var mikulov = new Municipality { Name = "Mikulov" };
        var valtice = new Municipality { Name = "Valtice" };
        Winemaker[] winemakers =
        [
            new() { Name = "Jan Novák", Municipality = mikulov },
            new() { Name = "Eva Malá", Municipality = valtice },
            new() { Name = "Petr Malý" },
            new() { Name = "Petr Malý", Municipality = valtice },
        ];

        // The fragment matches the town case-insensitively and results keep the input order; the
        // same name without a town is left out.
        Assert.Equal(["Eva Malá", "Petr Malý"], WinemakerMunicipalityMatcher.FindMatches(winemakers, "valt").Select(w => w.Name));
        // Matching is by case-insensitive substring of the name as well, and a name match needs no
        // town: three winemakers qualify.
        Assert.Equal(3, WinemakerMunicipalityMatcher.FindMatches(winemakers, "mal").Count);
        // A whitespace-only query returns nothing rather than everything.
        Assert.Empty(WinemakerMunicipalityMatcher.FindMatches(winemakers, "  "));

        // The query is trimmed and compared without case, and the municipality object itself is
        // returned.
        Assert.Same(mikulov, WinemakerMunicipalityMatcher.FindUniqueMatch(winemakers, " jan novák "));
        Assert.Null(WinemakerMunicipalityMatcher.FindUniqueMatch(winemakers, "Petr Malý"));
        // A first name alone is not a whole-name match, so only a complete name counts.
        Assert.Null(WinemakerMunicipalityMatcher.FindUniqueMatch(winemakers, "Jan"));
        Assert.Null(WinemakerMunicipalityMatcher.FindUniqueMatch(winemakers, null));
    }
}
