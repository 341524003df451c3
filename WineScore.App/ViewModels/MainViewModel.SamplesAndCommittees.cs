/*
 * Handles the commands for exhibition years, wine samples and committee tables: creating, editing
 * and deleting them, trimming unused tables, and assigning samples to a table. Each command opens
 * its own short-lived database context from the factory, saves its changes, and then either
 * reloads samples or updates the in-memory collections bound to the view. Commands that change the
 * committee list or sample assignment hold _committeeMutationLock for their whole run, so two such
 * operations never overlap. Sample and score deletions check for existing scores before asking the
 * user.
 */
using System.Text.Json;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using WineScore.App.Services;
using WineScore.App.Views;
using WineScore.Data;
using WineScore.Data.Entities;
using WineScore.Data.Domain;
using WineScore.Licensing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace WineScore.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Numbers repeated names by counting the years already loaded for that year. For example, with
    /// two entries for 2024 already present, the result is the base name followed by ", 3".
    /// </summary>
    private string BuildDefaultExhibitionName(int year)
    {
        var baseName = $"Výstava vín {year}";
        var duplicates = ExhibitionYears.Count(y => y.Year == year);
        return duplicates == 0
            ? baseName
            : $"{baseName}, {duplicates + 1}";
    }

    [RelayCommand]
    private async Task DeleteExhibitionYearAsync()
    {
        if (SelectedExhibitionYear is null) return;
        // Captures the selection before the dialog, so a selection change while the dialog is open
        // cannot change which exhibition is deleted.
        var target = SelectedExhibitionYear;

        var dialog = new ConfirmDeleteDialog(
            $"Opravdu chcete nenávratně smazat výstavu \"{target.Name}\" ({target.Year}) včetně všech vzorků, stolů a hodnocení?",
            "Určitě chci smazat výstavu",
            "Smazat")
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (dialog.ShowDialog() != true) return;

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // The row is looked up by Id in this context. If it is no longer in the database, the
        // local entry is still removed.
        var fromDb = await db.ExhibitionYears.FindAsync(target.Id);
        if (fromDb is not null)
        {
            db.ExhibitionYears.Remove(fromDb);
            await db.SaveChangesAsync();
        }

        ExhibitionYears.Remove(target);
        // Moves the selection to the first remaining exhibition, or to null when none remain.
        SelectedExhibitionYear = ExhibitionYears.FirstOrDefault();
    }

    [RelayCommand]
    private async Task NewSampleAsync()
    {
        if (SelectedExhibitionYear is null) return;

        // Set only when the user asks to continue with the same winemaker. It pre-fills the next
        // dialog and keeps the loop running.
        Winemaker? carryOverWinemaker = null;

        while (true)
        {
            // The same constructor serves edit mode, which passes the existing sample. Here null
            // means a new sample, and the lookup lists and save callbacks let the dialog add
            // missing reference data inline.
            var dialog = new SampleDialog(null, Winemakers, GrapeVarieties, WinePredicates, ResidualSugars, Notes, Municipalities, WineTypes, SelectedExhibitionYear.Id, SelectedExhibitionYear.YoungWineVintageThreshold, carryOverWinemaker, _appSettingsService.Current.EnterAdvancesToNextSample, SaveNewMunicipalityAsync, SaveNewWinemakerAsync, SaveNewGrapeVarietyAsync, SaveNewWinePredicateAsync, OpenSingleLabelPrintWindow)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            if (dialog.ShowDialog() != true) break;

            await using var db = await _dbContextFactory.CreateDbContextAsync();
            // The competition number is assigned through the same context before the sample is
            // added and saved.
            await CompetitionNumberAssigner.AssignAsync(db, dialog.Result);
            db.Samples.Add(dialog.Result);
            await db.SaveChangesAsync();

            // The Id is only known after SaveChanges. It is read before reloading, because
            // LoadSamplesAsync replaces the Samples contents, so the new row is found again by Id
            // rather than by reference.
            var savedSampleId = dialog.Result.Id;
            await LoadSamplesAsync();

            // Nově uložený vzorek zůstane zvýrazněn (pro tisk etikety)
            SelectedSample = Samples.FirstOrDefault(s => s.Id == savedSampleId);

            OfferToPrintLabel(dialog.Result);

            // Looked up in the loaded Winemakers list. If the winemaker is not found there, the
            // value is null and the loop ends as if the user had declined.
            carryOverWinemaker = dialog.ContinueWithSameWinemaker
                ? Winemakers.FirstOrDefault(w => w.Id == dialog.Result.WinemakerId)
                : null;

            if (carryOverWinemaker is null) break;
        }
    }

    [RelayCommand]
    private async Task EditSampleAsync()
    {
        if (SelectedSample is null || SelectedExhibitionYear is null) return;

        var dialog = new SampleDialog(SelectedSample, Winemakers, GrapeVarieties, WinePredicates, ResidualSugars, Notes, Municipalities, WineTypes, SelectedExhibitionYear.Id, SelectedExhibitionYear.YoungWineVintageThreshold, null, _appSettingsService.Current.EnterAdvancesToNextSample, SaveNewMunicipalityAsync, SaveNewWinemakerAsync, SaveNewGrapeVarietyAsync, SaveNewWinePredicateAsync, OpenSingleLabelPrintWindow)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (dialog.ShowDialog() != true) return;

        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            // Update attaches the dialog's sample to a fresh context and marks it modified, so its
            // values are written as they stand. The full reload then refreshes every list.
            db.Samples.Update(dialog.Result);
            await db.SaveChangesAsync();
        }

        await LoadSamplesAsync();
    }

    [RelayCommand]
    private async Task DeleteSampleAsync()
    {
        if (SelectedSample is null) return;
        var target = SelectedSample;

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Scored samples are refused before the confirmation is shown. The same context is reused
        // for the delete after the user answers.
        if (await db.Scores.AnyAsync(s => s.SampleId == target.Id))
        {
            MessageBox.Show("Tento vzorek nelze smazat, už má zapsané hodnocení.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var answer = MessageBox.Show(
            $"Opravdu smazat vzorek č. {target.CompetitionNumber}?",
            "WineScore",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (answer != MessageBoxResult.Yes) return;

        var fromDb = await db.Samples.FindAsync(target.Id);
        if (fromDb is not null)
        {
            db.Samples.Remove(fromDb);
            await db.SaveChangesAsync();
        }

        await LoadSamplesAsync();
    }

    /// <summary>
    /// Splits the selection into scored samples, which are kept, and the rest. For example, with 5
    /// selected and 2 scored, the prompt lists the 2 competition numbers and offers to delete the
    /// other 3.
    /// </summary>
    public async Task DeleteSamplesAsync(IReadOnlyList<Sample> samples)
    {
        if (samples.Count == 0) return;

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        var ids = samples.Select(s => s.Id).ToList();
        // Distinct sample Ids that have at least one score, collected in one query and turned into
        // a set for the two partitions below.
        var blockedIds = (await db.Scores
            .Where(s => ids.Contains(s.SampleId))
            .Select(s => s.SampleId)
            .Distinct()
            .ToListAsync())
            .ToHashSet();

        var deletable = samples.Where(s => !blockedIds.Contains(s.Id)).ToList();
        var blocked = samples.Where(s => blockedIds.Contains(s.Id)).ToList();

        // Stops with a warning when every selected sample is scored, so the user is never asked to
        // confirm deleting nothing.
        if (deletable.Count == 0)
        {
            MessageBox.Show(
                $"Žádný z {samples.Count} vybraných vzorků nelze smazat - všechny už mají zapsané hodnocení.",
                "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string question;
        if (blocked.Count > 0)
        {
            question = $"{blocked.Count} z {samples.Count} vybraných vzorků nelze smazat (už mají zapsané hodnocení): {string.Join(", ", blocked.Select(s => s.CompetitionNumber))}.\n\n" +
                       $"Opravdu smazat zbylých {deletable.Count}?";
        }
        else
        {
            question = $"Opravdu smazat {deletable.Count} vybraných vzorků?";
        }

        var answer = MessageBox.Show(question, "WineScore", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;

        var deletableIds = deletable.Select(s => s.Id).ToList();
        // Entities are reloaded by Id in this context, because the passed-in objects belong to the
        // view and are not tracked here.
        var fromDb = await db.Samples.Where(s => deletableIds.Contains(s.Id)).ToListAsync();
        db.Samples.RemoveRange(fromDb);
        await db.SaveChangesAsync();

        await LoadSamplesAsync();
    }

    [RelayCommand]
    private async Task NewCommitteeAsync()
    {
        await _committeeMutationLock.WaitAsync();
        try
        {
            await NewCommitteeCoreAsync();
        }
        finally
        {
            _committeeMutationLock.Release();
        }
    }

    /// <summary>
    /// Holds the work without the lock, so callers that already hold _committeeMutationLock, such
    /// as AllocateSamplesAsync, can create a table without taking the lock again.
    /// </summary>
    private async Task NewCommitteeCoreAsync()
    {
        if (SelectedExhibitionYear is null) return;

        // The next number is the highest existing number plus one, so gaps are not reused. For
        // example, tables 1, 2 and 5 give 6, and an empty list gives 1.
        var nextNumber = Committees.Count > 0
            ? Committees.Max(c => c.CommitteeNumber) + 1
            : 1;

        var committee = new Committee
        {
            ExhibitionYearId = SelectedExhibitionYear.Id,
            CommitteeNumber = nextNumber
        };

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        db.Committees.Add(committee);
        await db.SaveChangesAsync();

        // The local list and the count are updated directly instead of reloading. The new table
        // becomes the selection.
        Committees.Add(committee);
        SelectedCommittee = committee;
        TotalCommitteeCount = Committees.Count;
    }

    [RelayCommand]
    private async Task TrimEmptyCommitteesAsync()
    {
        if (SelectedExhibitionYear is null) return;

        await _committeeMutationLock.WaitAsync();
        try
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync();

            // Stůl, který má přidělené vzorky nebo degustátory, se nemaže -
            // odebírání od konce se na prvním obsazeném stole zastaví.
            var committeeIds = await db.Samples
                .Where(s => s.ExhibitionYearId == SelectedExhibitionYear.Id && s.CommitteeId != null)
                .Select(s => s.CommitteeId!.Value)
                .Union(db.KomiseDegustators
                    .Where(k => k.Committee.ExhibitionYearId == SelectedExhibitionYear.Id)
                    .Select(k => k.CommitteeId))
                .ToListAsync();
            var occupied = committeeIds.ToHashSet();

            var toRemove = new List<Committee>();
            // Walks from the highest number downward and stops at the first occupied table. For
            // example, with tables 1 to 5 and only table 3 occupied, tables 5 and 4 are removed
            // and tables 1 and 2 stay.
            foreach (var committee in Committees.OrderByDescending(c => c.CommitteeNumber))
            {
                if (occupied.Contains(committee.Id)) break;
                toRemove.Add(committee);
            }

            if (toRemove.Count == 0)
            {
                MessageBox.Show("Žádné nevyužité stoly na konci nebyly nalezeny.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var removeIds = toRemove.Select(c => c.Id).ToList();
            var fromDb = await db.Committees.Where(c => removeIds.Contains(c.Id)).ToListAsync();
            db.Committees.RemoveRange(fromDb);
            await db.SaveChangesAsync();

            foreach (var committee in toRemove)
            {
                Committees.Remove(committee);
            }

            TotalCommitteeCount = Committees.Count;
            // Selects the highest numbered remaining table, or null if all were removed.
            SelectedCommittee = Committees.OrderByDescending(c => c.CommitteeNumber).FirstOrDefault();

            MessageBox.Show(
                $"Odstraněno nevyužitých stolů: {toRemove.Count}.",
                "WineScore",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        finally
        {
            _committeeMutationLock.Release();
        }
    }

    [RelayCommand]
    private async Task AllocateSamplesAsync(IEnumerable<Sample> samples)
    {
        await _committeeMutationLock.WaitAsync();
        try
        {
        if (SelectedCommittee is null)
        {
            // When tables exist but none is selected, the command does nothing. Creating a table
            // is offered only when there are none at all.
            if (Committees.Count > 0) return;

            // Zatím neexistuje žádný stůl - nabídne se jeho vytvoření
            var answer = MessageBox.Show("Zatím žádný stůl neexistuje. Mám vytvořit?",
                "WineScore", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;

            await NewCommitteeCoreAsync();
            if (SelectedCommittee is null) return;
        }

        var toAllocate = samples.ToList();
        // Další výběr v seznamu nepřidělených vzorků se určí ještě před jejich odebráním.
        var nextSelection = PickNextAfterRemoval(UnallocatedSamplesView, toAllocate);

        foreach (var sample in toAllocate)
        {
            // Both the foreign key and the navigation are set on the bound objects, and the
            // samples are moved between the two lists immediately. The database write below then
            // changes only CommitteeId.
            sample.CommitteeId = SelectedCommittee.Id;
            sample.Committee = SelectedCommittee;
            UnallocatedSamples.Remove(sample);
            AllocatedSamples.Add(sample);
        }

        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            var ids = toAllocate.Select(s => s.Id).ToList();
            // Loaded by Id in a fresh context so that only the tracked copies are modified and
            // saved, not the view's objects.
            var fromDb = await db.Samples.Where(s => ids.Contains(s.Id)).ToListAsync();
            foreach (var sample in fromDb)
            {
                sample.CommitteeId = SelectedCommittee.Id;
            }
            await db.SaveChangesAsync();
        }

        // These counts and extremes are derived from the assignments, so their bindings are raised
        // by hand after the change.
        OnPropertyChanged(nameof(AllocatedSampleCount));
        OnPropertyChanged(nameof(CommitteesWithSamplesCount));
        OnPropertyChanged(nameof(CommitteesWithoutSamplesCount));
        // Přidělení vzorků mění nejvyšší a nejnižší počet vzorků na stole.
        OnPropertyChanged(nameof(MaxSamplesPerTable));
        OnPropertyChanged(nameof(MinSamplesPerTable));
        NotifyTableColorCounts();
        RebuildCommitteeScoreRowsAsync();

        if (toAllocate.Count > 0)
        {
            // Highlights the first newly assigned sample in the assigned list.
            SelectedAllocatedSample = toAllocate[0];
        }

        SelectedUnallocatedSample = nextSelection;
        }
        finally
        {
            _committeeMutationLock.Release();
        }
    }

    /// <summary>
    /// Vrátí položku, která ve view následuje za poslední odebíranou položkou;
    /// pokud žádná nenásleduje, položku před první odebíranou, jinak null.
    /// </summary>
    private static T? PickNextAfterRemoval<T>(ICollectionView view, IReadOnlyCollection<T> removed) where T : class
    {
        // Works on the view's current order, so sorting and filtering are taken into account.
        // Matching uses Contains on the removed collection.
        var items = view.Cast<T>().ToList();
        var removedIndexes = items
            .Select((item, index) => (item, index))
            .Where(pair => removed.Contains(pair.item))
            .Select(pair => pair.index)
            .ToList();

        if (removedIndexes.Count == 0) return null;

        // Removed items need not be adjacent. For view A B C D E with B and C removed, the highest
        // index is 2, so D is returned. With B and D removed, E is returned.
        var afterRemoval = removedIndexes.Max() + 1;
        if (afterRemoval < items.Count)
            return items[afterRemoval];

        // Falls back only when nothing follows. For D and E removed, the item before index 3 is C.
        // When every item is removed, the result is null.
        var beforeRemoval = removedIndexes.Min() - 1;
        return beforeRemoval >= 0 ? items[beforeRemoval] : null;
    }
}
