/*
 * Builds per-committee summaries for the selected exhibition year: each committee's sorted,
 * distinct grape variety names and the mean points of its scores. Each method opens its own
 * database context and returns an empty dictionary when no year is selected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;

namespace WineScore.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public async Task<Dictionary<int, List<string>>> LoadCommitteeVarietyNamesAsync()
    {
        if (SelectedExhibitionYear is null) return new Dictionary<int, List<string>>();
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Distinct runs on committee/variety pairs in the query, so each variety appears once per
        // committee, and samples with no committee are skipped.
        var pairs = await db.Samples.Where(s => s.ExhibitionYearId == SelectedExhibitionYear!.Id && s.CommitteeId != null).Select(s => new { CommitteeId = s.CommitteeId!.Value, VarietyName = s.GrapeVariety.Name }).Distinct().ToListAsync();
        return pairs
            .GroupBy(x => x.CommitteeId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.VarietyName).OrderBy(n => n).ToList());
    }
    public async Task<Dictionary<int, decimal>> LoadCommitteeAverageScoresAsync()
    {
        if (SelectedExhibitionYear is null) return new Dictionary<int, decimal>();
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        var scores = await db.Scores
            .Where(s => s.Committee.ExhibitionYearId == SelectedExhibitionYear!.Id)
            .Select(s => new { s.CommitteeId, s.Points })
            .ToListAsync();

        // Committees with no scores in this year get no key, so callers must handle missing
        // entries.
        return scores
            .GroupBy(x => x.CommitteeId)
            .ToDictionary(g => g.Key, g => g.Average(s => s.Points));
    }
}
