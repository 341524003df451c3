/*
 * Edits and deletes wine predicates, creates, edits and deletes winemakers (one at a time or in
 * bulk), and loads the samples and committees of the selected exhibition year into the view
 * model's collections. Each database step opens its own short-lived context from
 * _dbContextFactory. Afterwards the affected collection is reloaded, and samples already in
 * Samples are pointed at the reloaded related object before SamplesView is refreshed. A deletion
 * first checks whether any sample refers to the record, and refuses or filters out such records.
 * Sample loading waits on _committeeMutationLock, clears every derived count, queries the data,
 * then recomputes occupancy, unallocated samples, the selected committee and the score overview.
 */
using System.Data;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WineScore.Data;
using WineScore.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Wpf.Ui.Appearance;

namespace WineScore.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ---- Přívlastky CRUD ----

    [RelayCommand]
    private async Task EditWinePredicateAsync()
    {
        if (SelectedWinePredicate is null) return;
        // Captured in a local so every later step uses the same object even if the selection
        // property changes during the awaits.
        var target = SelectedWinePredicate;
        var dialog = new InputDialog("Upravit přívlastek", "Název:", target.Name) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;

        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            // The object comes from the view model and is not tracked by this new context. Update
            // attaches it and marks all its properties as modified, so the whole row is written,
            // not just the name.
            target.Name = dialog.InputText;
            db.WinePredicates.Update(target);
            await db.SaveChangesAsync();
        }

        await ReloadWinePredicatesAsync();

        // Samples using this predicate are repointed, by Id, at the object now held in
        // WinePredicates. SamplesView is then refreshed so the grid shows the new name.
        var updatedPredicate = WinePredicates.FirstOrDefault(p => p.Id == target.Id);
        if (updatedPredicate is not null)
        {
            foreach (var sample in Samples.Where(s => s.WinePredicateId == updatedPredicate.Id))
                sample.WinePredicate = updatedPredicate;
            SamplesView.Refresh();
        }

        await LoadScoreOverviewAsync();
    }

    [RelayCommand]
    private async Task DeleteWinePredicateAsync()
    {
        if (SelectedWinePredicate is null) return;
        var target = SelectedWinePredicate;

        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            // The usage check runs before the confirmation prompt, so the user is never asked to
            // confirm a delete that would be refused.
            var used = await db.Samples.AnyAsync(s => s.WinePredicateId == target.Id);
            if (used)
            {
                MessageBox.Show("Tento přívlastek nelze smazat, používá ho alespoň jeden vzorek.", "WineScore",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var answer = MessageBox.Show($"Opravdu smazat přívlastek \"{target.Name}\"?", "WineScore",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;

            // The row is loaded by key into this context before removal. If it is gone already,
            // nothing is deleted, but the list is still reloaded below.
            var entity = await db.WinePredicates.FindAsync(target.Id);
            if (entity is not null)
            {
                db.WinePredicates.Remove(entity);
                await db.SaveChangesAsync();
            }
        }

        await ReloadWinePredicatesAsync();
    }

    // ---- Dodavatelé CRUD ----

    private async Task ReloadWinemakersAsync()
    {
        List<Winemaker> winemakers;
        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            // Municipality is included because the context is disposed at the end of this block
            // and cannot load it later.
            winemakers = await db.Winemakers.Include(w => w.Municipality)
                .OrderBy(w => w.Name).ToListAsync();
        }

        // The selected Id is read before Clear, so the selection can be restored to the matching
        // freshly loaded object. If that winemaker no longer exists, or nothing was selected,
        // SelectedWinemaker ends up null.
        var selectedId = SelectedWinemaker?.Id;
        Winemakers.Clear();
        foreach (var w in winemakers)
            Winemakers.Add(w);
        SelectedWinemaker = Winemakers.FirstOrDefault(w => w.Id == selectedId);
    }

    private async Task SaveNewWinemakerAsync(Winemaker winemaker)
    {
        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            db.Winemakers.Add(winemaker);
            await db.SaveChangesAsync();
        }

        await ReloadWinemakersAsync();
    }

    [RelayCommand]
    private async Task NewWinemakerAsync()
    {
        // The dialog receives the live Municipalities and Winemakers collections and the
        // SaveNewMunicipalityAsync callback, so it can add a municipality while the dialog is
        // open. Result is only read when ShowDialog returns true.
        var dialog = new WinemakerDialog(
            existing: null,
            municipalities: Municipalities,
            existingWinemakers: Winemakers,
            saveNewMunicipality: SaveNewMunicipalityAsync)
        {
            Owner = Application.Current.MainWindow,
        };
        if (dialog.ShowDialog() != true) return;

        await SaveNewWinemakerAsync(dialog.Result);
    }

    [RelayCommand]
    private async Task EditWinemakerAsync()
    {
        if (SelectedWinemaker is null) return;

        var dialog = new WinemakerDialog(
            existing: SelectedWinemaker,
            municipalities: Municipalities,
            existingWinemakers: Winemakers,
            saveNewMunicipality: SaveNewMunicipalityAsync)
        {
            Owner = Application.Current.MainWindow,
        };
        if (dialog.ShowDialog() != true) return;

        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            // The dialog's Result is attached and written as a full update, in the same way as the
            // predicate edit above.
            db.Winemakers.Update(dialog.Result);
            await db.SaveChangesAsync();
        }

        await ReloadWinemakersAsync();
        await LoadScoreOverviewAsync();

        // Refresh samples' navigation property so the grid shows updated data.
        var updatedWinemaker = Winemakers.FirstOrDefault(w => w.Id == dialog.Result.Id);
        if (updatedWinemaker is not null)
        {
            foreach (var sample in Samples.Where(s => s.WinemakerId == updatedWinemaker.Id))
                sample.Winemaker = updatedWinemaker;
            SamplesView.Refresh();
        }
    }

    [RelayCommand]
    private async Task DeleteWinemakerAsync()
    {
        if (SelectedWinemaker is null) return;
        var target = SelectedWinemaker;

        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            var used = await db.Samples.AnyAsync(s => s.WinemakerId == target.Id);
            if (used)
            {
                MessageBox.Show("Tohoto dodavatele nelze smazat, má přiřazené vzorky.", "WineScore",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var answer = MessageBox.Show($"Opravdu smazat dodavatele \"{target.Name}\"?", "WineScore",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;

            var entity = await db.Winemakers.FindAsync(target.Id);
            if (entity is not null)
            {
                db.Winemakers.Remove(entity);
                await db.SaveChangesAsync();
            }
        }

        await ReloadWinemakersAsync();
    }

    public async Task DeleteWinemakersAsync(IReadOnlyList<Winemaker> winemakers)
    {
        // An empty selection returns before any context is opened or any prompt is shown.
        if (winemakers.Count == 0) return;

        // One context serves the usage query, the confirmation prompt and the deletion.
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        var ids = winemakers.Select(w => w.Id).ToList();

        // Dodavatelé s navázanými vzorky se smazat nesmějí - vyloučíme je.
        var blockedIds = (await db.Samples
            .Where(s => ids.Contains(s.WinemakerId))
            .Select(s => s.WinemakerId)
            .Distinct()
            .ToListAsync()).ToHashSet();

        var deletable = winemakers.Where(w => !blockedIds.Contains(w.Id)).ToList();
        var blocked = winemakers.Where(w => blockedIds.Contains(w.Id)).ToList();

        if (deletable.Count == 0)
        {
            MessageBox.Show(
                $"Žádného z {winemakers.Count} vybraných dodavatelů nelze smazat - všichni mají přiřazené vzorky.",
                "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var message = blocked.Count > 0
            ? $"{blocked.Count} z {winemakers.Count} vybraných dodavatelů nelze smazat (mají přiřazené vzorky): {string.Join(", ", blocked.Select(w => w.Name))}.\n\nOpravdu smazat zbylých {deletable.Count}?"
            : $"Opravdu smazat {deletable.Count} vybraných dodavatelů?";

        var answer = MessageBox.Show(message, "WineScore", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;

        var deletableIds = deletable.Select(w => w.Id).ToList();
        // Entities are loaded again by Id so that objects tracked by this context are removed, not
        // the instances passed in from the UI.
        var entities = await db.Winemakers.Where(w => deletableIds.Contains(w.Id)).ToListAsync();
        db.Winemakers.RemoveRange(entities);
        await db.SaveChangesAsync();

        await ReloadWinemakersAsync();
    }

    private async Task LoadSamplesAsync()
    {
        // The work itself sits in LoadSamplesCoreAsync, so it can also run without taking the
        // lock. This wrapper waits on _committeeMutationLock and releases it in finally, even if
        // loading throws.
        await _committeeMutationLock.WaitAsync();
        try
        {
            await LoadSamplesCoreAsync();
        }
        finally
        {
            _committeeMutationLock.Release();
        }
    }

    private async Task LoadSamplesCoreAsync()
    {
        // Everything is cleared and announced first, so the UI shows an empty, zeroed state even
        // when no exhibition year is selected and the method returns early below.
        Samples.Clear();
        Committees.Clear();
        UnallocatedSamples.Clear();
        AllocatedSamples.Clear();
        TasterCount = 0;
        TotalCommitteeCount = 0;
        OccupiedCommitteeCount = 0;
        OnPropertyChanged(nameof(SampleCount));
        OnPropertyChanged(nameof(ExhibitorCount));
        OnPropertyChanged(nameof(CommitteesWithSamplesCount));
        OnPropertyChanged(nameof(CommitteesWithoutSamplesCount));
        NotifyTableColorCounts();
        OnPropertyChanged(nameof(RepresentedGrapeVarietyCount));
        OnPropertyChanged(nameof(MaxSamplesPerTable));
        OnPropertyChanged(nameof(MinSamplesPerTable));
        OnPropertyChanged(nameof(OldestSampleLabel));
        OnPropertyChanged(nameof(MostCommonGrapeVarietyLabel));

        if (SelectedExhibitionYear is null) return;

        List<Sample> data;
        List<Committee> committees;
        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            // The full related graph is included because the context is disposed after this block.
            // Ordering by Id gives a stable grid order.
            data = await db.Samples
                .Include(s => s.Winemaker)
                    .ThenInclude(w => w.Municipality)
                .Include(s => s.GrapeVariety)
                    .ThenInclude(g => g.WineType)
                .Include(s => s.WinePredicate)
                .Include(s => s.ResidualSugar)
                .Where(s => s.ExhibitionYearId == SelectedExhibitionYear.Id)
                .OrderBy(s => s.Id)
                .ToListAsync();

            committees = await db.Committees
                .Where(c => c.ExhibitionYearId == SelectedExhibitionYear.Id)
                .OrderBy(c => c.CommitteeNumber)
                .ToListAsync();
        }

        foreach (var s in data)
        {
            // Every sample is pointed at the view model's own SelectedExhibitionYear object, so
            // all loaded samples share that instance.
            s.ExhibitionYear = SelectedExhibitionYear;
            Samples.Add(s);
        }

        foreach (var c in committees)
            Committees.Add(c);

        // Query counts directly on the DB rather than over the freshly loaded Committees.
        await RefreshCommitteeOccupancyAsync();

        // The same notifications are raised again now that Samples, Committees and the occupancy
        // counts hold the loaded data.
        OnPropertyChanged(nameof(SampleCount));
        OnPropertyChanged(nameof(ExhibitorCount));
        OnPropertyChanged(nameof(CommitteesWithSamplesCount));
        OnPropertyChanged(nameof(CommitteesWithoutSamplesCount));
        NotifyTableColorCounts();
        OnPropertyChanged(nameof(RepresentedGrapeVarietyCount));
        OnPropertyChanged(nameof(MaxSamplesPerTable));
        OnPropertyChanged(nameof(MinSamplesPerTable));
        OnPropertyChanged(nameof(OldestSampleLabel));
        OnPropertyChanged(nameof(MostCommonGrapeVarietyLabel));

        // Unallocated samples are rebuilt only after both Samples and Committees are filled.
        // SelectedCommittee becomes null when the year has no committees.
        RebuildUnallocatedSamples();
        SelectedCommittee = Committees.FirstOrDefault();
        await LoadScoreOverviewAsync();
    }

    // Lightweight refresh: unlike LoadSamplesAsync it never reloads the samples, it only
    // updates the committee total, the number of seated tasters and the number of committees
    // with at least one taster.
    private async Task RefreshCommitteeOccupancyAsync()
    {
        // Read from the in-memory Committees, so it is only correct once that collection has been
        // filled.
        TotalCommitteeCount = Committees.Count;

        if (SelectedExhibitionYear is null)
        {
            TasterCount = 0;
            OccupiedCommitteeCount = 0;
            return;
        }

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Distinct tasters across all committees of the year, so a taster seated in two committees
        // counts once. Example: one taster in committees 1 and 3 gives TasterCount 1.
        TasterCount = await db.KomiseDegustators
            .Where(k => k.Committee.ExhibitionYearId == SelectedExhibitionYear.Id)
            .Select(k => k.DegustatorId)
            .Distinct()
            .CountAsync();
        // Distinct committees that have at least one taster row. In the same example this gives 2,
        // while TotalCommitteeCount may be higher.
        OccupiedCommitteeCount = await db.KomiseDegustators
            .Where(k => k.Committee.ExhibitionYearId == SelectedExhibitionYear.Id)
            .Select(k => k.CommitteeId)
            .Distinct()
            .CountAsync();
    }
}
