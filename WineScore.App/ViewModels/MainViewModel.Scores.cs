/*
 * Manages scores, awards, medal bands and exhibition years for the main window's view model.
 * LoadScoreOverviewAsync rebuilds the score overview and the medal-band list from the database for
 * the selected exhibition year. Nearly every write here opens its own short-lived context from
 * _dbContextFactory, saves, and then calls that method so the grids show what was stored. The
 * committee score grid is rebuilt by RebuildCommitteeScoreRowsAsync and written cell by cell by
 * CommitCommitteeScoreAsync; the two share _committeeMutationLock so a rebuild and a save do not
 * interleave. _scoreOverviewSortMode persists across reloads, so a chosen committee order is
 * re-applied after each rebuild.
 */
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using WineScore.App.Views;
using WineScore.Data;
using WineScore.Data.Domain;
using WineScore.Data.Entities;

namespace WineScore.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private async Task LoadScoreOverviewAsync()
    {
        // The id is captured before the collections are cleared, because every reload creates new
        // row objects; the selection is found again by id further down.
        var previousSelectedScoreId = SelectedScoreOverviewRow?.Score.Id;
        ScoreOverview.Clear();
        MedalSettings.Clear();

        if (SelectedExhibitionYear is null)
            return;

        await using var db = await _dbContextFactory.CreateDbContextAsync();

        // Bands come sorted by ascending PointsFrom and are passed as a whole to
        // MedalSuggestion.Suggest for every row.
        var medalSettings = await db.MedalSettings
            .Where(m => m.ExhibitionYearId == SelectedExhibitionYear.Id)
            .OrderBy(m => m.PointsFrom)
            .ToListAsync();

        // Winemaker with municipality, grape variety and predicate are eager-loaded so the rows
        // can show them without further queries after the context is disposed.
        var scoresList = await db.Scores
            .Include(s => s.Sample)
            .ThenInclude(sample => sample.Winemaker)!
            .ThenInclude(w => w!.Municipality)
            .Include(s => s.Sample)
            .ThenInclude(sample => sample.GrapeVariety)
            .Include(s => s.Sample)
            .ThenInclude(sample => sample.WinePredicate)
            .Where(s => s.Sample.ExhibitionYearId == SelectedExhibitionYear.Id)
            .ToListAsync();

        // The sort runs in memory and is stable, so scores with equal points keep the order the
        // query returned them in.
        var scoresOrdered = scoresList.OrderByDescending(s => s.Points).ToList();
        var sampleIds = scoresOrdered.Select(s => s.SampleId).ToList();

        // All awards of the listed samples are fetched in one query through Contains; they are
        // split per row in memory below.
        var awards = await db.Awards
            .Include(a => a.MedalSetting)
            .Where(a => sampleIds.Contains(a.SampleId))
            .ToListAsync();

        foreach (var ms in medalSettings)
            MedalSettings.Add(ms);

        foreach (var score in scoresOrdered)
        {
            // A sample can have several awards, such as a medal and a champion award, so each row
            // holds a list; SuggestedMedalName stays null when Suggest finds no band.
            ScoreOverview.Add(new ScoreOverviewRow
            {
                Score = score,
                SampleAwards = awards.Where(a => a.SampleId == score.SampleId).ToList(),
                SuggestedMedalName = MedalSuggestion.Suggest(score.Points, medalSettings)?.Name
            });
        }

        // Rows are already in points order, so only the committee mode needs re-sorting after a
        // reload.
        if (_scoreOverviewSortMode == ScoreOverviewSortMode.ByCommitteeDisplayOrder)
            ApplyScoreOverviewCommitteeDisplayOrder();

        // If the previously selected score is gone, for example after a reset, the selection
        // becomes null.
        SelectedScoreOverviewRow = previousSelectedScoreId is int id
            ? ScoreOverview.FirstOrDefault(r => r.Score.Id == id)
            : null;

        // These labels are derived values, so they are raised explicitly for bindings to read them
        // again after the rebuild.
        OnPropertyChanged(nameof(MinScoreLabel));
        OnPropertyChanged(nameof(MaxScoreLabel));
        OnPropertyChanged(nameof(AverageScoreLabel));
        OnPropertyChanged(nameof(ScoreOverviewCount));
        OnPropertyChanged(nameof(ScoreOverviewUnscoredCount));
    }

    public void SortScoreOverviewByPoints()
    {
        // Storing the mode keeps later reloads consistent with the user's choice.
        _scoreOverviewSortMode = ScoreOverviewSortMode.ByPoints;
        ReplaceScoreOverviewOrder(ScoreOverview.OrderByDescending(r => r.Points));
    }

    public void SortScoreOverviewByCommitteeDisplayOrder()
    {
        _scoreOverviewSortMode = ScoreOverviewSortMode.ByCommitteeDisplayOrder;
        ApplyScoreOverviewCommitteeDisplayOrder();
    }

    private void ApplyScoreOverviewCommitteeDisplayOrder()
    {
        // Committee order is grape abbreviation compared by character code (case-sensitive), then
        // vintage newest first, then the sequence number parsed from the competition number, with
        // a missing number parsed as an empty string.
        ReplaceScoreOverviewOrder(
            ScoreOverview
                .OrderBy(r => r.GrapeVarietyAbbreviation, StringComparer.Ordinal)
                .ThenByDescending(r => r.WineVintage)
                .ThenBy(r => SampleDisplayOrder.ParseSequenceNumber(r.CompetitionNumber ?? string.Empty)));
    }

    private void ReplaceScoreOverviewOrder(IEnumerable<ScoreOverviewRow> ordered)
    {
        // The ordered sequence is a lazy query over ScoreOverview itself, so it must be
        // materialized before Clear; enumerating it afterwards would yield nothing.
        var list = ordered.ToList();
        ScoreOverview.Clear();
        foreach (var row in list)
            ScoreOverview.Add(row);
    }

    public async Task UpdateScoreOverviewRowAsync(ScoreOverviewRow row, decimal points, string note)
    {
        // The range is inclusive: with a minimum of 0 and a maximum of 100, 100 is accepted and
        // 100.5 rejected. With no year selected, no check is made.
        if (SelectedExhibitionYear is { } ey && (points < ey.PointsMin || points > ey.PointsMax))
        {
            MessageBox.Show(
                $"Body musí být v rozsahu {ey.PointsMin}–{ey.PointsMax}.",
                "WineScore",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // The score is loaded fresh by id; if it was deleted in the meantime, nothing is saved and
        // no reload happens.
        var score = await db.Scores.FindAsync(row.Score.Id);
        if (score == null)
            return;

        // Any edit from the overview marks the score as manual and records the current user and
        // local time.
        score.Points = points;
        score.EntryMethod = EntryMethod.Manual;
        score.EnteredBy = Environment.UserName;
        score.Timestamp = DateTime.Now;
        // The note belongs to the sample, not to the score.
        var sample = await db.Samples.FindAsync(score.SampleId);
        if (sample != null)
            sample.Note = note;

        await db.SaveChangesAsync();
        await LoadScoreOverviewAsync();
    }

    [RelayCommand]
    private async Task GrantMedalAsync()
    {
        if (SelectedScoreOverviewRow == null || SelectedMedalSetting == null)
            return;

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // A sample keeps at most one medal award through this command: an existing one only gets
        // its band changed, so its AwardedBy and Date stay those of the first grant.
        var existing = await db.Awards
            .FirstOrDefaultAsync(a =>
                a.SampleId == SelectedScoreOverviewRow.Score.SampleId && a.Type == AwardType.Medal);
        if (existing != null)
            existing.MedalSettingId = SelectedMedalSetting.Id;
        else
        {
            db.Awards.Add(new Award
            {
                SampleId = SelectedScoreOverviewRow.Score.SampleId,
                Type = AwardType.Medal,
                MedalSettingId = SelectedMedalSetting.Id,
                AwardedBy = Environment.UserName,
                Date = DateTime.Now
            });
        }

        await db.SaveChangesAsync();
        await LoadScoreOverviewAsync();
    }

    [RelayCommand]
    private async Task GrantChampionAsync()
    {
        if (SelectedScoreOverviewRow == null)
            return;

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Granting a champion award twice has no effect; the save runs only when none exists, but
        // the reload runs either way.
        var existing = await db.Awards
            .FirstOrDefaultAsync(a =>
                a.SampleId == SelectedScoreOverviewRow.Score.SampleId && a.Type == AwardType.Champion);
        if (existing == null)
        {
            db.Awards.Add(new Award
            {
                SampleId = SelectedScoreOverviewRow.Score.SampleId,
                Type = AwardType.Champion,
                AwardedBy = Environment.UserName,
                Date = DateTime.Now
            });
            await db.SaveChangesAsync();
        }

        await LoadScoreOverviewAsync();
    }

    [RelayCommand]
    private async Task RevokeAwardsAsync()
    {
        if (SelectedScoreOverviewRow == null)
            return;

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Every award of the sample is removed, medal and champion alike.
        var existing = await db.Awards
            .Where(a => a.SampleId == SelectedScoreOverviewRow.Score.SampleId)
            .ToListAsync();
        db.Awards.RemoveRange(existing);
        await db.SaveChangesAsync();
        await LoadScoreOverviewAsync();
    }

    /// <summary>
    /// Stores the medal bands as the window's grid holds them: new bands are added, edited ones
    /// updated, and the year's bands no longer in the list deleted; medals of a deleted band stay
    /// without a band.
    /// </summary>
    [RelayCommand]
    private async Task SaveMedalSettingsAsync()
    {
        if (SelectedExhibitionYear == null)
            return;

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Bands added in the grid still have Id 0, so only the ids of stored bands count as kept.
        var keptIds = MedalSettings.Where(m => m.Id != 0).Select(m => m.Id).ToList();
        var removed = await db.MedalSettings
            .Where(m => m.ExhibitionYearId == SelectedExhibitionYear.Id && !keptIds.Contains(m.Id))
            .ToListAsync();
        var removedIds = removed.Select(m => m.Id).ToList();
        // Tracked awards have their band cleared by EF when the band is removed.
        await db.Awards.Where(a => a.MedalSettingId != null && removedIds.Contains(a.MedalSettingId.Value)).LoadAsync();
        db.MedalSettings.RemoveRange(removed);

        foreach (var setting in MedalSettings)
        {
            // Every band in the grid is tied to the selected year; Id 0 means insert, any other id
            // is attached with Update and written as modified.
            setting.ExhibitionYearId = SelectedExhibitionYear.Id;
            if (setting.Id == 0)
                db.MedalSettings.Add(setting);
            else
                db.MedalSettings.Update(setting);
        }

        await db.SaveChangesAsync();
        // The reload replaces MedalSettings with entities freshly read from the database.
        await LoadScoreOverviewAsync();
    }

    private void RebuildUnallocatedSamples()
    {
        // Unallocated samples are taken from the in-memory Samples list, not from the database.
        UnallocatedSamples.Clear();
        foreach (var s in Samples.Where(s => s.CommitteeId == null))
            UnallocatedSamples.Add(s);
    }

    /// <summary>Rebuilds the samples allocated to <see cref="SelectedCommittee"/> and raises <see cref="AllocatedSampleCount"/>.</summary>
    private void RebuildAllocatedSamples()
    {
        AllocatedSamples.Clear();
        if (SelectedCommittee != null)
            foreach (var s in Samples.Where(s => s.CommitteeId == SelectedCommittee!.Id))
                AllocatedSamples.Add(s);

        OnPropertyChanged(nameof(AllocatedSampleCount));
    }

    private async Task RebuildCommitteeScoreRowsAsync()
    {
        // The same lock is held while CommitCommitteeScoreAsync writes, so a rebuild never reads
        // scores halfway through a cell save.
        await _committeeMutationLock.WaitAsync();
        try
        {
            // Clearing happens before the committee check, so switching to no committee leaves an
            // empty grid and still refreshes the counters.
            CommitteeScoreRows.Clear();

            if (SelectedCommittee is null)
            {
                NotifyCommitteeScoreStats();
                return;
            }

            var samplesForCommittee = Samples
                .Where(s => s.CommitteeId == SelectedCommittee.Id)
                .InCommitteeDisplayOrder()
                .ToList();
            await using var db = await _dbContextFactory.CreateDbContextAsync();
            // One score per sample is assumed for a committee; ToDictionaryAsync throws on a
            // duplicate SampleId. Samples without a score get null points in their row.
            var pointsBySampleId = await db.Scores
                .Where(s => s.CommitteeId == SelectedCommittee.Id)
                .ToDictionaryAsync(s => s.SampleId, s => s.Points);

            foreach (var sample in samplesForCommittee)
                CommitteeScoreRows.Add(new CommitteeScoreRow
                {
                    Sample = sample,
                    Points = pointsBySampleId.TryGetValue(sample.Id, out var points)
                        ? points
                        : null
                });

            NotifyCommitteeScoreStats();
        }
        finally
        {
            _committeeMutationLock.Release();
        }
    }

    private void NotifyCommitteeScoreStats()
    {
        // Raises every committee-grid statistic and visibility property together so the counters
        // and the empty message change in step.
        OnPropertyChanged(nameof(CommitteeAllocatedCount));
        OnPropertyChanged(nameof(CommitteeScoredCount));
        OnPropertyChanged(nameof(CommitteeUnscoredCount));
        OnPropertyChanged(nameof(CommitteeScoreEmptyMessage));
        OnPropertyChanged(nameof(CommitteeScoreEmptyMessageVisibility));
        OnPropertyChanged(nameof(CommitteeScoreGridVisibility));
    }

    /// <summary>Zapíše buňku mřížky; při neplatné hodnotě vrací false.</summary>
    public async Task<bool> CommitCommitteeScoreAsync(CommitteeScoreRow row)
    {
        // Without a selected year and committee there is nothing to write against, so the cell
        // edit is rejected.
        if (SelectedExhibitionYear is not { } exhibitionYear || SelectedCommittee is not { } committee)
            return false;

        // Only a typed value is range-checked; null means the cell was cleared and the score is to
        // be deleted.
        if (row.Points is { } typedPoints &&
            (typedPoints < exhibitionYear.PointsMin || typedPoints > exhibitionYear.PointsMax))
        {
            MessageBox.Show(
                $"Body musí být v rozsahu {exhibitionYear.PointsMin}–{exhibitionYear.PointsMax}.",
                "WineScore",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            // The row is reset to the stored value, or null if none exists: with a range of 0–100,
            // typing 105 shows the warning and the cell returns to, say, the stored 87. This read
            // happens before the lock is taken.
            await using (var db = await _dbContextFactory.CreateDbContextAsync())
                row.Points = await db.Scores
                    .Where(s => s.SampleId == row.Sample.Id && s.CommitteeId == committee.Id)
                    .Select(s => (decimal?)s.Points)
                    .FirstOrDefaultAsync();

            return false;
        }

        await _committeeMutationLock.WaitAsync();
        try
        {
            await using (var db = await _dbContextFactory.CreateDbContextAsync())
            {
            var existing = await db.Scores.FirstOrDefaultAsync(s =>
                s.SampleId == row.Sample.Id && s.CommitteeId == committee.Id);

            // Clearing a cell with no stored score saves nothing.
            if (row.Points is null)
            {
                if (existing is not null)
                {
                    db.Scores.Remove(existing);
                    await db.SaveChangesAsync();
                }
            }
            else
            {
                if (existing is null)
                {
                    // A first value for a sample in this committee creates the score; later values
                    // overwrite the same record.
                    existing = new Score
                    {
                        SampleId = row.Sample.Id,
                        CommitteeId = committee.Id
                    };
                    db.Scores.Add(existing);
                }

                existing.Points = row.Points.Value;
                existing.EntryMethod = EntryMethod.Manual;
                existing.EnteredBy = Environment.UserName;
                existing.Timestamp = DateTime.Now;
                await db.SaveChangesAsync();
            }
            }
        }
        finally
        {
            _committeeMutationLock.Release();
        }

        // Notifications and the overview reload happen after the lock is released.
        NotifyCommitteeScoreStats();
        await LoadScoreOverviewAsync();
        return true;
    }

    public async Task ResetScoresForCurrentExhibitionAsync()
    {
        if (SelectedExhibitionYear == null)
            return;

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Both queries filter through the Sample navigation, so only scores and awards of samples
        // in the selected year are removed.
        var scores = await db.Scores.Where(s => s.Sample.ExhibitionYearId == SelectedExhibitionYear!.Id)
            .ToListAsync();
        var awards = await db.Awards.Where(a => a.Sample.ExhibitionYearId == SelectedExhibitionYear!.Id)
            .ToListAsync();

        db.Scores.RemoveRange(scores);
        db.Awards.RemoveRange(awards);
        await db.SaveChangesAsync();

        // The committee grid is rebuilt after the deletion, so all its cells show no points.
        await RebuildCommitteeScoreRowsAsync();
        await LoadScoreOverviewAsync();
    }

    [RelayCommand]
    private async Task NewExhibitionYearAsync()
    {
        var currentYear = DateTime.Now.Year;
        // The dialog receives a suggested name built from the current calendar year; no existing
        // year is passed.
        var defaultName = BuildDefaultExhibitionName(currentYear);
        var dialog = new ExhibitionYearDialog(null, defaultName) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;

        var newYear = dialog.Result!;
        // The year number is always taken from the clock, not from the dialog.
        newYear.Year = currentYear;
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        db.ExhibitionYears.Add(newYear);
        await db.SaveChangesAsync();
        // The new year is put at the top of the list and selected at once.
        ExhibitionYears.Insert(0, newYear);
        SelectedExhibitionYear = newYear;
    }

    [RelayCommand]
    private async Task EditExhibitionYearAsync()
    {
        if (SelectedExhibitionYear == null) return;

        var dialog = new ExhibitionYearDialog(SelectedExhibitionYear, string.Empty)
        {
            Owner = Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Update attaches the dialog's result and saves all its properties as modified.
        db.ExhibitionYears.Update(dialog.Result!);
        await db.SaveChangesAsync();

        // Refreshing the default view makes bound lists show the edited values.
        CollectionViewSource.GetDefaultView(ExhibitionYears).Refresh();
        var refreshed = dialog.Result!;
        // Setting null first makes the next assignment a real change, so selection-change
        // notifications fire even when the result is the object already selected.
        SelectedExhibitionYear = null;
        SelectedExhibitionYear = refreshed;
    }
}
