/*
 * Manages degustators for the main view model: creating, editing and deleting them, registering
 * and unregistering them for the selected exhibition year, and loading the committee rows that
 * seat them at tables. Each command opens its own short-lived DbContext from _dbContextFactory,
 * writes through it, disposes it, and then calls ReloadDegustatorsAsync. Because that reload
 * replaces the Degustator instances, selection is restored afterwards by matching Id. Rows in
 * KomiseDegustators (seated at a table) and, for deletion, rows in ExhibitionYearDegustators block
 * removal. Dialog edits are stored only when the modal DegustatorDialog returns true.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using WineScore.App.Services;
using WineScore.Data;
using WineScore.Data.Entities;

namespace WineScore.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>Odregistruje hodnotitele z výstavy.</summary>
    [RelayCommand]
    private async Task UnregisterDegustatorsAsync(IEnumerable<Degustator> degustators)
    {
        // Without a selected exhibition year there is no registration to remove, so the command
        // does nothing.
        if (SelectedExhibitionYear == null) return;

        // Passed-in degustators that are not registered in the current exhibition are silently
        // ignored.
        var toUnregister = degustators.Where(d => d.IsRegisteredInCurrentExhibition).ToList();
        if (toUnregister.Count == 0) return;

        // These Ids limit the seated query to the current candidates; EF Core translates the
        // Contains call into an SQL IN list.
        var ids = toUnregister.Select(d => d.Id).ToList();

        await using var db = await _dbContextFactory.CreateDbContextAsync();

        // Hodnotitele přiřazené ke stolu nelze odregistrovat.
        var seatedIds = (await db.KomiseDegustators
            .Where(k => k.Committee.ExhibitionYearId == SelectedExhibitionYear.Id
                     && ids.Contains(k.DegustatorId))
            .Select(k => k.DegustatorId)
            .ToListAsync()).ToHashSet();

        // Example: A, B and C are selected and B is seated; the warning names only B, and A and C
        // are still unregistered.
        if (seatedIds.Count > 0)
        {
            var names = string.Join(", ",
                toUnregister.Where(d => seatedIds.Contains(d.Id)).Select(d => d.Name));
            MessageBox.Show(
                $"Nelze odregistrovat: {names} - je přiřazen ke stolu. Nejdřív ho odeberte v Obsazení stolů.",
                "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);

            // Vyhoď hodnotitele u stolu ze seznamu a pokračuj s ostatními.
            toUnregister.RemoveAll(d => seatedIds.Contains(d.Id));
            if (toUnregister.Count == 0) return;
        }

        // Zapamatujeme si, kam se má výběr posunout, protože po reloadu
        // se výběr maže a nový se nastaví podle této pozice (viz níže).
        var nextSelectionId = PickNextAfterRemoval(RegisteredDegustatorsView, toUnregister)?.Id;

        // Ids are taken again from the filtered list, so seated degustators' registrations are
        // never loaded or removed.
        var registrationIds = toUnregister.Select(d => d.Id).ToList();

        // Only registration rows for this exhibition year are fetched, so the same degustator's
        // registrations in other years stay untouched.
        var registrations = await db.ExhibitionYearDegustators
            .Where(e => e.ExhibitionYearId == SelectedExhibitionYear.Id
                     && registrationIds.Contains(e.DegustatorId))
            .ToListAsync();

        db.ExhibitionYearDegustators.RemoveRange(registrations);
        await db.SaveChangesAsync();

        // The reload has to come before re-selecting, because the lists now hold new instances
        // that can only be matched by Id.
        await ReloadDegustatorsAsync();

        // Oba seznamy se přebudovaly - znovu vybereme odregistrovaného
        // hodnotitele v seznamu neregistrovaných a následníka v seznamu
        // registrovaných.
        SelectedUnregisteredDegustator = Degustators.FirstOrDefault(d => d.Id == toUnregister[0].Id);
        // nextSelectionId was computed before the save; when it is null, the registered list is
        // left with no selection. Only the first unregistered degustator gets selected in the
        // unregistered list.
        SelectedRegisteredDegustator = nextSelectionId is int keepId
            ? Degustators.FirstOrDefault(d => d.Id == keepId)
            : null;
    }

    /// <summary>Vytvoří nového hodnotitele (dialog).</summary>
    [RelayCommand]
    private async Task NewDegustatorAsync(string? initialName = null)
    {
        // Passing null as the first argument opens the dialog for a new degustator; the owner
        // setting keeps it modal over the main window.
        var dialog = new DegustatorDialog(null, Municipalities, Degustators, SaveNewMunicipalityAsync, initialName: initialName)
        {
            Owner = Application.Current.MainWindow,
        };
        // ShowDialog returns bool?, so both false and null count as cancel and nothing is stored.
        if (dialog.ShowDialog() != true) return;

        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            db.Degustators.Add(dialog.Result!);
            // The lookup after the reload matches on dialog.Result.Id, which relies on this insert
            // filling in the generated key.
            await db.SaveChangesAsync();
        }

        await ReloadDegustatorsAsync();
        var created = Degustators.FirstOrDefault(d => d.Id == dialog.Result!.Id);
        // The new degustator is selected both in the overview and in the unregistered list.
        SelectedDegustator = created;
        SelectedUnregisteredDegustator = created;
    }

    /// <summary>
    /// Vytvoří hodnotitele se zadaným jménem. Pokud jméno jednoznačně
    /// odpovídá vinaři, předvyplní jeho obec. Podle nastavení se hodnotitel
    /// rovnou registruje na aktuální výstavu.
    /// </summary>
    [RelayCommand]
    private async Task NewDegustatorAndRegisterAsync(string? initialName = null)
    {
        // The matcher's result, possibly none, goes straight to the shared helper as the
        // pre-filled municipality.
        var municipality = WinemakerMunicipalityMatcher.FindUniqueMatch(Winemakers, initialName);
        await CreateAndRegisterDegustatorAsync(initialName, municipality);
    }

    /// <summary>Z menu - vytvoří hodnotitele přímo z vybraného vinaře.</summary>
    [RelayCommand]
    private async Task NewDegustatorFromWinemakerAsync(Winemaker winemaker)
    {
        // The winemaker's name and municipality only pre-fill the dialog; nothing is stored unless
        // the dialog is confirmed.
        await CreateAndRegisterDegustatorAsync(winemaker.Name, winemaker.Municipality);
    }

    private async Task CreateAndRegisterDegustatorAsync(string? initialName, Municipality? initialMunicipality)
    {
        // The check comes before the dialog, because the optional registration needs
        // SelectedExhibitionYear.Id.
        if (SelectedExhibitionYear == null)
        {
            MessageBox.Show("Nejprve vyberte výstavu.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new DegustatorDialog(null, Municipalities, Degustators, SaveNewMunicipalityAsync, initialName: initialName, initialMunicipality: initialMunicipality)
        {
            Owner = Application.Current.MainWindow,
        };
        // The result is stored first so the filter can be reset whether the dialog was confirmed
        // or cancelled.
        bool ok = dialog.ShowDialog() == true;

        // Jakmile dialog končí (ok i cancel), filtr se vyčistí a pohled
        // zase ukazuje všechny hodnotitele.
        UnregisteredDegustatorFilter = string.Empty;

        if (!ok) return;

        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            db.Degustators.Add(dialog.Result!);
            // The first save inserts the degustator so its Id exists for the registration row. By
            // the time that row is added, the degustator is already stored.
            await db.SaveChangesAsync();

            // NewDegustatorAutoRegisters určuje, zda hodnotitele rovnou
            // zařadit do aktuální výstavy.
            if (NewDegustatorAutoRegisters)
            {
                db.ExhibitionYearDegustators.Add(new ExhibitionYearDegustator
                {
                    ExhibitionYearId = SelectedExhibitionYear.Id,
                    DegustatorId = dialog.Result!.Id,
                });
                await db.SaveChangesAsync();
            }
        }

        await ReloadDegustatorsAsync();
        // The selection goes to whichever list the new degustator now appears in, based on the
        // same setting that decided registration.
        if (NewDegustatorAutoRegisters)
        {
            SelectedRegisteredDegustator =
                Degustators.FirstOrDefault(d => d.Id == dialog.Result!.Id);
        }
        else
        {
            SelectedUnregisteredDegustator =
                Degustators.FirstOrDefault(d => d.Id == dialog.Result!.Id);
        }
    }

    /// <summary>Edits the degustator selected in the overview tab (hlavní tabulka).</summary>
    [RelayCommand]
    private async Task EditDegustatorAsync()
    {
        if (SelectedDegustator == null) return;

        // Passing the selected degustator opens the dialog in edit mode for that instance.
        var dialog = new DegustatorDialog(SelectedDegustator, Municipalities, Degustators, SaveNewMunicipalityAsync)
        {
            Owner = Application.Current.MainWindow,
        };
        if (dialog.ShowDialog() != true) return;

        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            // Update attaches the returned entity to this fresh context and marks it modified, so
            // no prior load is needed.
            db.Degustators.Update(dialog.Result!);
            await db.SaveChangesAsync();
        }

        await ReloadDegustatorsAsync();
        // Committee rows carry the degustator and its municipality, so they are reloaded to show
        // the edited values in the Komise tab.
        await ReloadCommitteeTastersAsync();
    }

    /// <summary>Edits the degustator selected in the unregistered list (Registrace).</summary>
    [RelayCommand]
    private Task EditUnregisteredDegustatorAsync()
    {
        // Thin wrapper that edits the selection from the unregistered list.
        return EditRegistrationDegustatorAsync(SelectedUnregisteredDegustator);
    }

    /// <summary>Edits the degustator selected in the registered list (Registrace).</summary>
    [RelayCommand]
    private Task EditRegisteredDegustatorAsync()
    {
        // Thin wrapper that edits the selection from the registered list.
        return EditRegistrationDegustatorAsync(SelectedRegisteredDegustator);
    }

    private async Task EditRegistrationDegustatorAsync(Degustator? degustator)
    {
        // With no selection in the relevant list, nothing happens.
        if (degustator == null) return;

        // Zapamatovat si, ve kterém seznamu hodnotitel byl. Po uložení se
        // seznamy přebudují a výběr se obnoví přes Id.
        bool wasRegistered = degustator.IsRegisteredInCurrentExhibition;

        var dialog = new DegustatorDialog(degustator, Municipalities, Degustators, SaveNewMunicipalityAsync)
        {
            Owner = Application.Current.MainWindow,
        };
        // A cancelled dialog leaves both the database and the selection unchanged.
        if (dialog.ShowDialog() != true) return;

        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            db.Degustators.Update(dialog.Result!);
            await db.SaveChangesAsync();
        }

        // The reload rebuilds both registration lists, so the edited degustator is found again by
        // Id below.
        await ReloadDegustatorsAsync();

        var refreshed = Degustators.FirstOrDefault(d => d.Id == dialog.Result!.Id);
        // wasRegistered was read before the dialog, so the selection returns to the list the
        // degustator was in.
        if (wasRegistered)
            SelectedRegisteredDegustator = refreshed;
        else
            SelectedUnregisteredDegustator = refreshed;

        // Committee rows embed degustator data, so they are refreshed after the edit.
        await ReloadCommitteeTastersAsync();
    }

    /// <summary>Deletes the degustator selected in the overview tab (hlavní tabulka).</summary>
    [RelayCommand]
    private async Task DeleteDegustatorAsync()
    {
        if (SelectedDegustator == null) return;

        // The selection is captured once so that changes during the awaits below cannot switch
        // which degustator is checked and deleted.
        var target = SelectedDegustator;

        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            // A seat at any committee, in any exhibition year, blocks the deletion.
            if (await db.KomiseDegustators.AnyAsync(k => k.DegustatorId == target.Id))
            {
                MessageBox.Show(
                    "Tohoto hodnotitele nelze smazat, je přiřazen ke stolu.",
                    "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A registration in any exhibition year blocks the deletion, not just the current one.
            if (await db.ExhibitionYearDegustators.AnyAsync(e => e.DegustatorId == target.Id))
            {
                MessageBox.Show(
                    "Tohoto hodnotitele nelze smazat, je registrován na výstavu (jednu nebo víc) - nejdřív ho odregistrujte v záložce Registrace.",
                    "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Confirmation is asked only after both blocking checks pass.
            var confirm = MessageBox.Show(
                $"Opravdu smazat hodnotitele \"{target.Name}\"?",
                "WineScore", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // The entity is fetched again in this context; if it no longer exists, nothing is
            // removed but the lists are still reloaded.
            var attached = await db.Degustators.FindAsync(target.Id);
            if (attached != null)
            {
                db.Degustators.Remove(attached);
                await db.SaveChangesAsync();
            }
        }

        await ReloadDegustatorsAsync();
    }

    /// <summary>Hromadně smaže vybrané hodnotitele. Přeskočí ty obsazené u stolu nebo registrované na výstavě - ty se smazat nedají.</summary>
    public async Task DeleteDegustatorsAsync(IReadOnlyList<Degustator> degustators)
    {
        // An empty selection returns at once and shows no message.
        if (degustators.Count == 0) return;

        await using var db = await _dbContextFactory.CreateDbContextAsync();

        var ids = degustators.Select(d => d.Id).ToList();
        // Distinct is used because one degustator can have several committee rows.
        var seatedIds = (await db.KomiseDegustators
            .Where(k => ids.Contains(k.DegustatorId))
            .Select(k => k.DegustatorId)
            .Distinct()
            .ToListAsync()).ToHashSet();
        var registeredIds = (await db.ExhibitionYearDegustators
            .Where(e => ids.Contains(e.DegustatorId))
            .Select(e => e.DegustatorId)
            .Distinct()
            .ToListAsync()).ToHashSet();
        // A degustator is blocked if it is seated anywhere or registered in any year.
        var blockedIds = seatedIds.Union(registeredIds).ToHashSet();

        // Splitting the selection this way keeps the input order for both the deletable part and
        // the blocked names shown to the user.
        var deletable = degustators.Where(d => !blockedIds.Contains(d.Id)).ToList();
        var blocked = degustators.Where(d => blockedIds.Contains(d.Id)).ToList();

        // Example: if 3 are selected and all 3 are blocked, the warning reports that none of the 3
        // can be deleted.
        if (deletable.Count == 0)
        {
            MessageBox.Show(
                $"Žádného z {degustators.Count} vybraných hodnotitelů nelze smazat - všichni jsou buď přiřazení ke stolu, nebo registrovaní na výstavu.",
                "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Example: 5 selected with 2 blocked gives "2 z 5 …" followed by the blocked names and a
        // question about deleting the remaining 3.
        string confirmText = blocked.Count > 0
            ? $"{blocked.Count} z {degustators.Count} vybraných hodnotitelů nelze smazat (jsou přiřazení ke stolu nebo registrovaní na výstavu): {string.Join(", ", blocked.Select(d => d.Name))}.\n\nOpravdu smazat zbylých {deletable.Count}?"
            : $"Opravdu smazat {deletable.Count} vybraných hodnotitelů?";

        var confirm = MessageBox.Show(confirmText, "WineScore", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        var deletableIds = deletable.Select(d => d.Id).ToList();
        // Current rows are loaded into this context; Ids that are no longer in the database are
        // simply not found and skipped.
        var attached = await db.Degustators.Where(d => deletableIds.Contains(d.Id)).ToListAsync();
        db.Degustators.RemoveRange(attached);
        await db.SaveChangesAsync();

        await ReloadDegustatorsAsync();
    }

    // ===================================================================
    // Komise tab - loading
    // ===================================================================

    private async Task ReloadCommitteeTastersAsync()
    {
        // The list is cleared first, so it stays empty when no committee is selected.
        CommitteeTasters.Clear();
        if (SelectedCommittee == null) return;

        List<KomiseDegustator> rows;
        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            // Degustator and municipality are loaded eagerly because the context is disposed
            // before the rows are shown.
            rows = await db.KomiseDegustators
                .Include(k => k.Degustator)
                    .ThenInclude(d => d.Municipality)
                .Where(k => k.CommitteeId == SelectedCommittee.Id)
                .ToListAsync();
        }

        foreach (var row in rows)
            CommitteeTasters.Add(row);

        // The first row is selected, or null when the committee has no tasters.
        SelectedCommitteeTaster = CommitteeTasters.FirstOrDefault();
    }

    /// <summary>
    /// Loads every KomiseDegustator row of the current výstava, including its committee and the degustator with municipality.
    /// </summary>
    public async Task<List<KomiseDegustator>> LoadAllCommitteeTastersAsync()
    {
        // With no exhibition selected, the method returns an empty list rather than null.
        if (SelectedExhibitionYear == null)
            return [];

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // The query is awaited inside the await using scope so it completes before the context is
        // disposed. It covers every committee of the exhibition year, filtered through the
        // Committee navigation.
        return await db.KomiseDegustators
            .Include(k => k.Committee)
            .Include(k => k.Degustator).ThenInclude(d => d.Municipality)
            .Where(k => k.Committee.ExhibitionYearId == SelectedExhibitionYear.Id)
            .ToListAsync();
    }
}
