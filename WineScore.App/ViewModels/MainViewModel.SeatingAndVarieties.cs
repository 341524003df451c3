/*
 * Seats tasters at tables of the selected exhibition year and maintains the wine type, grape
 * variety and predicate lists. The seating commands (assign, remove, reset and the bulk
 * chair/member save) each take _committeeMutationLock, do their work in a fresh context from
 * _dbContextFactory, release the lock in finally, and only then reload committee tasters, table
 * occupancy and tasters. Both assign paths check the year's existing KomiseDegustator rows and
 * skip any taster already seated in that year, reporting them instead of failing. The list
 * maintenance follows a dialog, save, reload pattern, where each reload rebuilds an observable
 * collection and restores the selection by Id.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WineScore.Data;
using WineScore.Data.Entities;
namespace WineScore.App.ViewModels;
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The taster list comes from the parameter when it has at least one item and otherwise from
    /// SelectedDegustator. For example, an empty list with a selected taster assigns that one
    /// taster, while null with nothing selected gives an empty list and the command returns.
    /// </summary>
    [RelayCommand]
    private async Task AssignDegustatorAsync(IEnumerable<Degustator>? degustators)
    {
        // Multi-výběr z parametru, jinak záložně jediný vybraný hodnotitel.
        var toAssign = degustators?.ToList() is { Count: > 0 } list
            ? list
            : SelectedDegustator is not null ? [SelectedDegustator] : [];

        // This check runs before the lock is taken, so an incomplete selection never waits on
        // other seating work.
        if (SelectedExhibitionYear is null || toAssign.Count == 0)
        {
            return;
        }

        // This stays null when the method leaves early inside the lock (no table, the dialog is
        // declined, or creation yields no table), so the warning and the reloads after the lock
        // are skipped.
        List<string>? alreadySeatedMessages = null;

        // Holding the lock keeps the already-seated check and the inserts of this call from
        // interleaving with any other seating mutation that uses the same semaphore.
        await _committeeMutationLock.WaitAsync();
        try
        {
            if (SelectedCommittee is null)
            {
                // Bez vybraného stolu není kam přiřadit. Pokud v ročníku žádný
                // stůl není, nabídne se jeho vytvoření; jinak se nic neprovede.
                if (Committees.Count > 0)
                {
                    return;
                }

                if (MessageBox.Show(
                        "Zatím žádný stůl neexistuje. Mám vytvořit?",
                        "WineScore",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                // The new table is created while the lock is still held. The assignment goes ahead
                // only if this leaves a SelectedCommittee in place.
                await NewCommitteeCoreAsync();
                if (SelectedCommittee is null)
                {
                    return;
                }
            }

            // The null-forgiving operators rely on the year check above and on the committee
            // checks in this block.
            alreadySeatedMessages = await AssignDegustatorCoreAsync(SelectedCommittee!, SelectedExhibitionYear!, toAssign);
        }
        finally
        {
            // Releasing in finally means an exception from a dialog or the database cannot leave
            // the lock held and block later seating commands.
            _committeeMutationLock.Release();
        }

        if (alreadySeatedMessages is null)
        {
            return;
        }

        // Example: three tasters are chosen and one already sits at table 2. The warning lists
        // that one line, and because 1 < 3 it adds the note that the others were assigned. If all
        // three were skipped, the note is left out.
        if (alreadySeatedMessages.Count > 0)
        {
            MessageBox.Show(
                "Někteří hodnotitelé nebyli přiřazeni:\n\n" + string.Join("\n", alreadySeatedMessages) + (alreadySeatedMessages.Count < toAssign.Count ? "\n\nOstatní byli přiřazeni." : string.Empty),
                "WineScore",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // The reloads run outside the lock and only after an assignment was actually attempted.
        await ReloadCommitteeTastersAsync();
        await RefreshCommitteeOccupancyAsync();
        await ReloadDegustatorsAsync();
    }

    // Přiřadí hodnotitele ke stolu; ty, kdo už v ročníku u některého stolu sedí,
    // přeskočí a vrátí o nich zprávy.
    private async Task<List<string>> AssignDegustatorCoreAsync(Committee selectedCommittee, ExhibitionYear selectedExhibitionYear, List<Degustator> toAssign)
    {
        var alreadySeatedMessages = new List<string>();
        // One context serves the whole batch, and the single SaveChanges at the end commits all
        // new seats together.
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        foreach (var degustator in toAssign)
        {
            // The seat is matched to the year through its Committee's ExhibitionYearId. Include
            // loads that Committee so its CommitteeNumber is available for the message.
            var existing = await db.KomiseDegustators
                .Include(k => k.Committee)
                .FirstOrDefaultAsync(k =>
                    k.DegustatorId == degustator.Id &&
                    k.Committee.ExhibitionYearId == selectedExhibitionYear.Id);

            if (existing is not null)
            {
                // The message tells apart a taster already at this same table from one seated at a
                // different table of the year.
                alreadySeatedMessages.Add(
                    existing.CommitteeId == selectedCommittee.Id
                        ? $"{degustator.Name}: k vybranému stolu už přiřazen."
                        : $"{degustator.Name}: už přiřazen ke stolu č. {existing.Committee.CommitteeNumber}.");
                continue;
            }

            // The role comes from RoleToAssign and falls back to Member when it is null.
            db.KomiseDegustators.Add(new KomiseDegustator
            {
                CommitteeId = selectedCommittee.Id,
                DegustatorId = degustator.Id,
                Role = RoleToAssign ?? CommitteeRole.Member
            });
        }

        await db.SaveChangesAsync();
        return alreadySeatedMessages;
    }

    [RelayCommand]
    private async Task RemoveCommitteeTasterAsync(IEnumerable<KomiseDegustator>? committeeTasters)
    {
        // Stejně jako u AssignDegustatorAsync: multi-výběr z parametru, jinak
        // záložně vybraný člen stolu.
        var targets = committeeTasters?.ToList() is { Count: > 0 } list
            ? list
            : SelectedCommitteeTaster is not null ? [SelectedCommitteeTaster] : [];

        if (targets.Count == 0)
        {
            return;
        }

        await _committeeMutationLock.WaitAsync();
        try
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync();
            foreach (var target in targets)
            {
                // Each seat is looked up again by Id in this context. A row that no longer exists
                // returns null and is skipped instead of causing an error.
                var entity = await db.KomiseDegustators.FindAsync(target.Id);
                if (entity is not null)
                {
                    db.KomiseDegustators.Remove(entity);
                }
            }

            // All removals are committed in one save.
            await db.SaveChangesAsync();
        }
        finally
        {
            _committeeMutationLock.Release();
        }

        await ReloadCommitteeTastersAsync();
        await RefreshCommitteeOccupancyAsync();
        await ReloadDegustatorsAsync();
    }

    /// <summary>
    /// Deletes every seat at every table of the selected year. The tables themselves are not
    /// removed.
    /// </summary>
    public async Task ResetCommitteeSeatingAsync()
    {
        if (SelectedExhibitionYear is null)
        {
            return;
        }

        await _committeeMutationLock.WaitAsync();
        try
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync();
            // The year's seat rows are loaded first, because RemoveRange needs tracked entities
            // that SaveChanges then deletes.
            var seats = await db.KomiseDegustators.Where(k => k.Committee.ExhibitionYearId == SelectedExhibitionYear.Id).ToListAsync();
            db.KomiseDegustators.RemoveRange(seats);
            await db.SaveChangesAsync();
        }
        finally
        {
            _committeeMutationLock.Release();
        }

        await ReloadCommitteeTastersAsync();
        await RefreshCommitteeOccupancyAsync();
        await ReloadDegustatorsAsync();
    }

    /// <summary>
    /// Both public wrappers only fix the role that SaveCommitteeSeatingAsync writes on every new
    /// seat.
    /// </summary>
    public Task<IReadOnlyList<string>> SaveChairAssignmentsAsync(IReadOnlyList<(Degustator Degustator, Committee Committee)> assignments)
        => SaveCommitteeSeatingAsync(assignments, CommitteeRole.Chairperson);

    public Task<IReadOnlyList<string>> SaveMemberAssignmentsAsync(IReadOnlyList<(Degustator Degustator, Committee Committee)> assignments)
        => SaveCommitteeSeatingAsync(assignments, CommitteeRole.Member);

    // Hromadné uložení sezení členy i předsedy - vstup je předem promyšlený seznam
    // (Degustator, Committee) dvojic, nepracuju s křížkem ani s aktuálním
    // SelectedCommittee přiřazovacího panelu. Duplicitní sezení v rámci toho samého
    // ročníku se přeskakuje a vrací se jména těch, kdo se nepřidali.
    private async Task<IReadOnlyList<string>> SaveCommitteeSeatingAsync(IReadOnlyList<(Degustator Degustator, Committee Committee)> assignments, CommitteeRole role)
    {
        // Empty input returns immediately, without taking the lock or reloading anything.
        if (assignments.Count == 0)
        {
            return Array.Empty<string>();
        }

        // The year is read from the first pair's committee only, so the already-seated check
        // covers that one year.
        var exhibitionYearId = assignments[0].Committee.ExhibitionYearId;
        var skippedNames = new List<string>();

        await _committeeMutationLock.WaitAsync();
        try
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync();
            // The Ids of everyone already seated in the year are loaded once into a set, so the
            // loop below needs no query per pair.
            var alreadySeatedIds = (await db.KomiseDegustators
                    .Where(k => k.Committee.ExhibitionYearId == exhibitionYearId)
                    .Select(k => k.DegustatorId)
                    .ToListAsync())
                .ToHashSet();

            foreach (var (degustator, committee) in assignments)
            {
                // HashSet.Add returns false for an Id that is already present, whether it came
                // from the database or from an earlier pair in this batch. Example: with pairs (A,
                // T1) and (A, T2) and A not yet seated, the first pair is added and the second is
                // skipped, with A's name recorded.
                if (!alreadySeatedIds.Add(degustator.Id))
                {
                    skippedNames.Add(degustator.Name);
                    continue;
                }

                db.KomiseDegustators.Add(new KomiseDegustator
                {
                    CommitteeId = committee.Id,
                    DegustatorId = degustator.Id,
                    Role = role
                });
            }

            await db.SaveChangesAsync();
        }
        finally
        {
            _committeeMutationLock.Release();
        }

        await ReloadCommitteeTastersAsync();
        await RefreshCommitteeOccupancyAsync();
        await ReloadDegustatorsAsync();
        // The skipped names are returned after the reloads. A taster who appears in several
        // skipped pairs is listed once per skipped pair.
        return skippedNames;
    }

    private async Task ReloadGrapeVarietiesAsync()
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Each variety is loaded with its WineType and sorted by Name.
        var varieties = await db.GrapeVarieties
            .Include(v => v.WineType)
            .OrderBy(v => v.Name)
            .ToListAsync();

        // The selected Id is captured before Clear. After the rebuild the selection is found again
        // by Id, because the reloaded objects are new instances, and it becomes null if that
        // variety is gone.
        var selectedId = SelectedGrapeVariety?.Id;

        GrapeVarieties.Clear();
        foreach (var gv in varieties)
        {
            GrapeVarieties.Add(gv);
        }

        SelectedGrapeVariety = GrapeVarieties.FirstOrDefault(v => v.Id == selectedId);
    }

    private async Task SaveNewGrapeVarietyAsync(GrapeVariety variety)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        db.GrapeVarieties.Add(variety);
        await db.SaveChangesAsync();
        // The list is reloaded after saving so that it holds the stored entity from a fresh query.
        await ReloadGrapeVarietiesAsync();
    }

    private async Task ReloadWineTypesAsync()
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        var wineTypes = await db.WineTypes.OrderBy(t => t.Name).ToListAsync();

        // Same selection-by-Id restore as in ReloadGrapeVarietiesAsync.
        var selectedId = SelectedWineType?.Id;

        WineTypes.Clear();
        foreach (var wt in wineTypes)
        {
            WineTypes.Add(wt);
        }

        SelectedWineType = WineTypes.FirstOrDefault(t => t.Id == selectedId);
    }

    private async Task SaveNewWineTypeAsync(WineType wineType)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        db.WineTypes.Add(wineType);
        await db.SaveChangesAsync();
        await ReloadWineTypesAsync();
    }

    [RelayCommand]
    private async Task NewWineTypeAsync()
    {
        var dialog = new InputDialog("Nový typ vína", "Název:", string.Empty)
        {
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The dialog's InputText becomes the Name exactly as entered.
        await SaveNewWineTypeAsync(new WineType { Name = dialog.InputText });
    }

    [RelayCommand]
    private async Task EditWineTypeAsync()
    {
        if (SelectedWineType is null)
        {
            return;
        }

        // A local snapshot keeps the same object in use even if SelectedWineType changes while the
        // dialog is open.
        var target = SelectedWineType;

        // podle těchto dvou názvů program pozná barvu stolu, proto je nelze přejmenovat
        if (LockedWineTypeNames.Contains(target.Name))
        {
            MessageBox.Show(
                $"Typ vína \"{target.Name}\" je jeden z továrních typů, podle kterých program pozná barvu stolu (bílý/červený) - přejmenovat ho nejde.",
                "WineScore",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var dialog = new InputDialog("Upravit typ vína", "Název:", target.Name)
        {
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // The name is set on the instance held by WineTypes. Update then attaches it to the fresh
        // context as modified so that SaveChanges writes it.
        target.Name = dialog.InputText;
        db.WineTypes.Update(target);
        await db.SaveChangesAsync();
        await ReloadWineTypesAsync();
    }

    [RelayCommand]
    private async Task DeleteWineTypeAsync()
    {
        if (SelectedWineType is null)
        {
            return;
        }

        var target = SelectedWineType;

        if (LockedWineTypeNames.Contains(target.Name))
        {
            MessageBox.Show(
                $"Typ vína \"{target.Name}\" je jeden z továrních typů, podle kterých program pozná barvu stolu (bílý/červený) - smazat ho nejde.",
                "WineScore",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Deletion is refused while any grape variety still references this type through
        // WineTypeId.
        if (await db.GrapeVarieties.AnyAsync(v => v.WineTypeId == target.Id))
        {
            MessageBox.Show(
                "Tento typ vína nelze smazat, používá ho alespoň jedna odrůda.",
                "WineScore",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show(
                $"Opravdu smazat typ vína \"{target.Name}\"?",
                "WineScore",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The type is fetched again in this context. If it no longer exists, nothing is deleted,
        // but the list is still reloaded.
        var entity = await db.WineTypes.FindAsync(target.Id);
        if (entity is not null)
        {
            db.WineTypes.Remove(entity);
            await db.SaveChangesAsync();
        }

        await ReloadWineTypesAsync();
    }

    [RelayCommand]
    private async Task NewGrapeVarietyAsync()
    {
        // Passing null opens the dialog for a new variety, and the dialog's Result is then saved
        // as a new row.
        var dialog = new GrapeVarietyDialog(null, WineTypes)
        {
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await SaveNewGrapeVarietyAsync(dialog.Result);
    }

    [RelayCommand]
    private async Task EditGrapeVarietyAsync()
    {
        if (SelectedGrapeVariety is null)
        {
            return;
        }

        var dialog = new GrapeVarietyDialog(SelectedGrapeVariety, WineTypes)
        {
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Update attaches the dialog's Result to the fresh context as modified, so its values
        // overwrite the stored row.
        db.GrapeVarieties.Update(dialog.Result);
        await db.SaveChangesAsync();
        await ReloadGrapeVarietiesAsync();

        // Samples carry their own loaded GrapeVariety instance, which the
        // detached Update above does not reach - without this fix-up an open
        // "Vzorky" detail would keep showing the stale (pre-edit) variety.
        var updatedGrapeVariety = GrapeVarieties.FirstOrDefault(g => g.Id == dialog.Result.Id);
        if (updatedGrapeVariety is not null)
        {
            foreach (var sample in Samples.Where(s => s.GrapeVarietyId == updatedGrapeVariety.Id))
            {
                sample.GrapeVariety = updatedGrapeVariety;
            }

            // The views are refreshed so their sorting and filtering see the reassigned
            // GrapeVariety on the affected samples.
            SamplesView.Refresh();
            UnallocatedSamplesView.Refresh();
            AllocatedSamplesView.Refresh();
        }

        // The score overview is reloaded last, after the samples point at the updated variety.
        await LoadScoreOverviewAsync();
    }

    [RelayCommand]
    private async Task DeleteGrapeVarietyAsync()
    {
        if (SelectedGrapeVariety is null)
        {
            return;
        }

        var target = SelectedGrapeVariety;

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Deletion is refused while any sample still references this variety through
        // GrapeVarietyId.
        if (await db.Samples.AnyAsync(s => s.GrapeVarietyId == target.Id))
        {
            MessageBox.Show(
                "Tuto odrůdu nelze smazat, používá ji alespoň jeden vzorek.",
                "WineScore",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show(
                $"Opravdu smazat odrůdu \"{target.Name}\"?",
                "WineScore",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The variety is fetched again in this context. If it no longer exists, nothing is
        // deleted, but the list is still reloaded.
        var entity = await db.GrapeVarieties.FindAsync(target.Id);
        if (entity is not null)
        {
            db.GrapeVarieties.Remove(entity);
            await db.SaveChangesAsync();
        }

        await ReloadGrapeVarietiesAsync();
    }

    private async Task ReloadWinePredicatesAsync()
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        var predicates = await db.WinePredicates.OrderBy(p => p.Name).ToListAsync();

        // Same selection-by-Id restore as the other reload methods.
        var selectedId = SelectedWinePredicate?.Id;

        WinePredicates.Clear();
        foreach (var predicate in predicates)
        {
            WinePredicates.Add(predicate);
        }

        SelectedWinePredicate = WinePredicates.FirstOrDefault(p => p.Id == selectedId);
    }

    private async Task SaveNewWinePredicateAsync(WinePredicate predicate)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        db.WinePredicates.Add(predicate);
        await db.SaveChangesAsync();
        await ReloadWinePredicatesAsync();
    }

    [RelayCommand]
    private async Task NewWinePredicateAsync()
    {
        var dialog = new InputDialog("Nový přívlastek", "Název:", string.Empty)
        {
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The new predicate takes the dialog's InputText as its Name, is saved, and the predicate
        // list is reloaded.
        await SaveNewWinePredicateAsync(new WinePredicate { Name = dialog.InputText });
    }
}
