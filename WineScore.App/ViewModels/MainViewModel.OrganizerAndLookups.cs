/*
 * Saves the organizer's details and label-print settings, and maintains the municipality, note and
 * degustator lists shown by the main view model. Each operation opens a short-lived context from
 * _dbContextFactory, reads or writes, and disposes it. It then refreshes the matching observable
 * collection and restores the previous selection by Id. Modal dialogs owned by the main window
 * collect input, and most commands stop without changes when a dialog is not confirmed. Degustator
 * reloads run under _committeeMutationLock, and their per-year flags depend on
 * SelectedExhibitionYear.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using WineScore.App.Services;
using WineScore.App.Views;
using WineScore.Data;
using WineScore.Data.Entities;

namespace WineScore.App.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        [RelayCommand]
        private async Task SaveOrganizerDetailsAsync()
        {
            // When the organizer fields are read-only the command does nothing, with no validation
            // or message.
            if (!OrganizerEditable)
            {
                return;
            }

            // A whitespace-only name counts as empty, so the user is warned and nothing is
            // written.
            if (string.IsNullOrWhiteSpace(OrganizerName))
            {
                MessageBox.Show("Vyplňte název pořadatele.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await using var db = await _dbContextFactory.CreateDbContextAsync();
            var organizer = await db.Organizers.FindAsync(_organizerId);
            // A missing organizer row ends the save silently, with no confirmation shown.
            if (organizer is null)
            {
                return;
            }

            // The name is trimmed, and a blank address is stored as null; for example "   "
            // becomes null rather than an empty string.
            organizer.Name = OrganizerName.Trim();
            organizer.Address = string.IsNullOrWhiteSpace(OrganizerAddress) ? null : OrganizerAddress.Trim();
            organizer.MunicipalityId = OrganizerMunicipalityId;
            await db.SaveChangesAsync();

            // The confirmation is shown only after SaveChangesAsync has completed.
            MessageBox.Show("Údaje o pořadateli uloženy.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public async Task SaveLastLabelCopyCountAsync(int count)
        {
            // The in-memory value is set before the database write, so it holds for the session
            // even when the organizer row is not found.
            LastLabelCopyCount = count;
            await using var db = await _dbContextFactory.CreateDbContextAsync();
            var organizer = await db.Organizers.FindAsync(_organizerId);
            if (organizer is not null)
            {
                organizer.LastLabelCopyCount = count;
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Passed as the save callback to SingleLabelPrintWindow. Every setting is first copied to
        /// the view-model properties, which OpenSingleLabelPrintWindow reads next time, and then to
        /// the organizer row if it exists.
        /// </summary>
        public async Task SaveSingleLabelSettingsAsync(SingleLabelSettings settings)
        {
            SingleLabelOffsetTopMm = settings.OffsetTopMm;
            SingleLabelOffsetLeftMm = settings.OffsetLeftMm;
            SingleLabelFontSize = settings.FontSize;
            UseLabelPrinter = settings.UseLabelPrinter;
            LabelPrinterName = settings.LabelPrinterName;
            LabelPrinterHeightMm = settings.LabelPrinterHeightMm;
            LabelPrinterWidthMm = settings.LabelPrinterWidthMm;
            LabelPrinterSizePresetName = settings.LabelPrinterSizePresetName;

            await using var db = await _dbContextFactory.CreateDbContextAsync();
            var organizer = await db.Organizers.FindAsync(_organizerId);
            if (organizer is not null)
            {
                organizer.SingleLabelOffsetTopMm = settings.OffsetTopMm;
                organizer.SingleLabelOffsetLeftMm = settings.OffsetLeftMm;
                organizer.SingleLabelFontSize = settings.FontSize;
                organizer.UseLabelPrinter = settings.UseLabelPrinter;
                organizer.LabelPrinterName = settings.LabelPrinterName;
                organizer.LabelPrinterHeightMm = settings.LabelPrinterHeightMm;
                organizer.LabelPrinterWidthMm = settings.LabelPrinterWidthMm;
                organizer.LabelPrinterSizePresetName = settings.LabelPrinterSizePresetName;
                await db.SaveChangesAsync();
            }
        }

        private void OfferToPrintLabel(Sample sample)
        {
            // Whether to offer a label after a sample is entered is governed by the application
            // setting, not the organizer row.
            if (!_appSettingsService.Current.OfferLabelPrintOnSampleEntry)
            {
                return;
            }

            OpenSingleLabelPrintWindow(sample);
        }

        private void OpenSingleLabelPrintWindow(Sample sample)
        {
            // A snapshot of the current view-model values seeds the window, and ShowDialog blocks
            // until it is closed. Changes come back only through the SaveSingleLabelSettingsAsync
            // callback.
            var settings = new SingleLabelSettings(
                SingleLabelOffsetTopMm,
                SingleLabelOffsetLeftMm,
                SingleLabelFontSize,
                UseLabelPrinter,
                LabelPrinterName,
                LabelPrinterHeightMm,
                LabelPrinterWidthMm,
                LabelPrinterSizePresetName);

            var window = new SingleLabelPrintWindow(sample.CompetitionNumber, settings, SaveSingleLabelSettingsAsync)
            {
                Owner = Application.Current.MainWindow
            };
            window.ShowDialog();
        }

        [RelayCommand]
        private void OpenProgramSettings()
        {
            // The dialog receives the settings service itself, so anything it changes goes through
            // that service.
            var dialog = new SettingsDialog(_appSettingsService) { Owner = Application.Current.MainWindow };
            dialog.ShowDialog();
        }

        private async Task ReloadMunicipalitiesAsync()
        {
            List<Municipality> municipalities;
            await using (var db = await _dbContextFactory.CreateDbContextAsync())
            {
                // The list is read sorted by name, and the context is disposed before the bound
                // collection is touched.
                municipalities = await db.Municipalities.OrderBy(m => m.Name).ToListAsync();
            }

            // The reload produces new instances, so the selection is matched by Id rather than by
            // reference. If nothing was selected, or the selected row is gone, the selection
            // becomes null.
            var selectedId = SelectedMunicipality?.Id;

            Municipalities.Clear();
            foreach (var municipality in municipalities)
            {
                Municipalities.Add(municipality);
            }

            SelectedMunicipality = Municipalities.FirstOrDefault(m => m.Id == selectedId);
        }

        private async Task SaveNewMunicipalityAsync(Municipality municipality)
        {
            await using (var db = await _dbContextFactory.CreateDbContextAsync())
            {
                // The new municipality is appended to the collection without a reload, so it sits
                // at the end rather than in name order until the next ReloadMunicipalitiesAsync.
                db.Municipalities.Add(municipality);
                await db.SaveChangesAsync();
            }

            Municipalities.Add(municipality);
        }

        [RelayCommand]
        private async Task NewMunicipalityAsync()
        {
            // A null argument opens the dialog for a new municipality. After a confirmed close,
            // Result is assumed to be non-null.
            var dialog = new MunicipalityDialog(null) { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            await SaveNewMunicipalityAsync(dialog.Result!);
            // Selecting the same instance that was just appended keeps the selection pointing at
            // an item in the collection.
            SelectedMunicipality = dialog.Result;
        }

        [RelayCommand]
        private async Task EditMunicipalityAsync()
        {
            if (SelectedMunicipality is null)
            {
                return;
            }

            var dialog = new MunicipalityDialog(SelectedMunicipality) { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            await using (var db = await _dbContextFactory.CreateDbContextAsync())
            {
                // Update attaches the dialog's result as modified, so all of its columns are
                // written.
                db.Municipalities.Update(dialog.Result!);
                await db.SaveChangesAsync();
            }

            // These lists are reloaded one after another so each re-reads the edited municipality,
            // for example the Municipality included with each degustator.
            await ReloadMunicipalitiesAsync();
            await ReloadWinemakersAsync();
            await ReloadDegustatorsAsync();
            await LoadScoreOverviewAsync();
            await ReloadCommitteeTastersAsync();
        }

        [RelayCommand]
        private async Task DeleteMunicipalityAsync()
        {
            if (SelectedMunicipality is null)
            {
                return;
            }

            // The selection is captured once because awaits and dialogs follow, during which
            // SelectedMunicipality could change.
            var target = SelectedMunicipality;
            await using (var db = await _dbContextFactory.CreateDbContextAsync())
            {
                // Deletion is refused while any winemaker, degustator or the organizer refers to
                // the municipality. Each check has its own message and all run before the user is
                // asked to confirm.
                if (await db.Winemakers.AnyAsync(w => w.MunicipalityId == target.Id))
                {
                    MessageBox.Show("Tuto obec nelze smazat, používá ji alespoň jeden dodavatel.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (await db.Degustators.AnyAsync(d => d.MunicipalityId == target.Id))
                {
                    MessageBox.Show("Tuto obec nelze smazat, používá ji alespoň jeden hodnotitel.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (await db.Organizers.AnyAsync(o => o.MunicipalityId == target.Id))
                {
                    MessageBox.Show("Tuto obec nelze smazat, používá ji pořadatel.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (MessageBox.Show($"Opravdu smazat obec \"{target.Name}\"?", "WineScore", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                // The row is looked up again in this context. If it is already gone nothing is
                // removed, but the list is still reloaded.
                var entity = await db.Municipalities.FindAsync(target.Id);
                if (entity is not null)
                {
                    db.Municipalities.Remove(entity);
                    await db.SaveChangesAsync();
                }
            }

            await ReloadMunicipalitiesAsync();
        }

        private async Task ReloadNotesAsync()
        {
            List<Note> notes;
            await using (var db = await _dbContextFactory.CreateDbContextAsync())
            {
                // Notes are ordered by their text, and the selection is restored by Id in the same
                // way as municipalities.
                notes = await db.Notes.OrderBy(n => n.Text).ToListAsync();
            }

            var selectedId = SelectedNote?.Id;

            Notes.Clear();
            foreach (var note in notes)
            {
                Notes.Add(note);
            }

            SelectedNote = Notes.FirstOrDefault(n => n.Id == selectedId);
        }

        [RelayCommand]
        private async Task NewNoteAsync()
        {
            // The entered text is saved as typed, without trimming or an emptiness check.
            var dialog = new InputDialog("Nová poznámka", "Text:", string.Empty) { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            await using (var db = await _dbContextFactory.CreateDbContextAsync())
            {
                db.Notes.Add(new Note { Text = dialog.InputText });
                await db.SaveChangesAsync();
            }

            await ReloadNotesAsync();
        }

        [RelayCommand]
        private async Task EditNoteAsync()
        {
            if (SelectedNote is null)
            {
                return;
            }

            var target = SelectedNote;
            var dialog = new InputDialog("Upravit poznámku", "Text:", target.Text) { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            await using (var db = await _dbContextFactory.CreateDbContextAsync())
            {
                // The displayed instance is changed and attached with Update, which writes all its
                // columns. The reload that follows replaces it with a fresh copy.
                target.Text = dialog.InputText;
                db.Notes.Update(target);
                await db.SaveChangesAsync();
            }

            await ReloadNotesAsync();
        }

        [RelayCommand]
        private async Task DeleteNoteAsync()
        {
            if (SelectedNote is null)
            {
                return;
            }

            var target = SelectedNote;
            if (MessageBox.Show($"Opravdu smazat poznámku \"{target.Text}\"?", "WineScore", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            await using (var db = await _dbContextFactory.CreateDbContextAsync())
            {
                // Looking the note up by Id means a row removed in the meantime is skipped rather
                // than causing an error.
                var entity = await db.Notes.FindAsync(target.Id);
                if (entity is not null)
                {
                    db.Notes.Remove(entity);
                    await db.SaveChangesAsync();
                }
            }

            await ReloadNotesAsync();
        }

        /// <summary>
        /// Deletes a multi-selection of notes after a single confirmation that states the count. An
        /// empty list returns before any prompt.
        /// </summary>
        public async Task DeleteNotesAsync(IReadOnlyList<Note> notes)
        {
            if (notes.Count == 0)
            {
                return;
            }

            if (MessageBox.Show($"Opravdu smazat {notes.Count} vybraných poznámek?", "WineScore",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            await using (var db = await _dbContextFactory.CreateDbContextAsync())
            {
                // The Ids are collected so one query with Contains loads all matching rows, and
                // one SaveChangesAsync removes them. Ids no longer in the database are skipped.
                var ids = notes.Select(n => n.Id).ToList();
                var entities = await db.Notes.Where(n => ids.Contains(n.Id)).ToListAsync();
                db.Notes.RemoveRange(entities);
                await db.SaveChangesAsync();
            }

            await ReloadNotesAsync();
        }

        private async Task ReloadDegustatorsAsync()
        {
            // The lock is released in finally, so an exception during the reload does not leave it
            // held.
            await _committeeMutationLock.WaitAsync();
            try
            {
                await ReloadDegustatorsCoreAsync();
            }
            finally
            {
                _committeeMutationLock.Release();
            }
        }

        /// <summary>
        /// Rebuilds the degustator list and marks each one for the selected exhibition year. It
        /// marks whether the degustator sits on any committee of that year and its registration
        /// position.
        /// </summary>
        private async Task ReloadDegustatorsCoreAsync()
        {
            var assignedIds = new HashSet<int>();
            var registrationOrderByDegustatorId = new Dictionary<int, int>();
            List<Degustator> degustators;

            await using (var db = await _dbContextFactory.CreateDbContextAsync())
            {
                degustators = await db.Degustators
                    .Include(d => d.Municipality)
                    .OrderBy(d => d.Name)
                    .ToListAsync();

                // Without a selected year both lookups stay empty, so every degustator ends up
                // unassigned, unregistered and with order 0.
                if (SelectedExhibitionYear is not null)
                {
                    var assignedIdList = await db.KomiseDegustators
                        .Where(k => k.Committee.ExhibitionYearId == SelectedExhibitionYear.Id)
                        .Select(k => k.DegustatorId)
                        .ToListAsync();
                    assignedIds = assignedIdList.ToHashSet();

                    var orderedIds = await db.ExhibitionYearDegustators
                        .Where(e => e.ExhibitionYearId == SelectedExhibitionYear.Id)
                        .OrderBy(e => e.Id)
                        .Select(e => e.DegustatorId)
                        .ToListAsync();

                    // Registration order is the 1-based position by link-row Id. For example, link
                    // rows with Ids 10, 12 and 15 for degustators 7, 3 and 9 give 7→1, 3→2 and
                    // 9→3.
                    registrationOrderByDegustatorId = orderedIds
                        .Select((id, index) => (id, order: index + 1))
                        .ToDictionary(x => x.id, x => x.order);
                }
            }

            foreach (var degustator in degustators)
            {
                degustator.IsAssignedInCurrentExhibition = assignedIds.Contains(degustator.Id);
                // GetValueOrDefault gives 0 for a degustator with no link row, which is why an
                // order above 0 is what marks a degustator as registered.
                degustator.RegistrationOrder = registrationOrderByDegustatorId.GetValueOrDefault(degustator.Id);
                degustator.IsRegisteredInCurrentExhibition = degustator.RegistrationOrder > 0;
            }

            var selectedId = SelectedDegustator?.Id;

            Degustators.Clear();
            foreach (var degustator in degustators)
            {
                Degustators.Add(degustator);
            }

            SelectedDegustator = Degustators.FirstOrDefault(d => d.Id == selectedId);

            // Counts are refreshed only after the collection has been rebuilt with the new flags.
            NotifyRegistrationCounts();
        }

        [RelayCommand]
        private async Task RegisterDegustatorsAsync(IEnumerable<Degustator> degustators)
        {
            if (SelectedExhibitionYear is null)
            {
                return;
            }

            var toRegister = degustators.Where(d => !d.IsRegisteredInCurrentExhibition).ToList();
            if (toRegister.Count == 0)
            {
                return;
            }

            // A degustator whose preference is still the default must get one before registering.
            // Cancelling the choice dialog aborts the whole registration, including for
            // degustators that already had a preference.
            var withoutPreference = toRegister.Where(d => d.Preference == default).ToList();
            if (withoutPreference.Count > 0)
            {
                var dialog = new TasterPreferenceChoiceDialog(withoutPreference) { Owner = Application.Current.MainWindow };
                if (dialog.ShowDialog() != true || dialog.Result is null)
                {
                    return;
                }

                foreach (var (degustator, preference) in dialog.Result)
                {
                    degustator.Preference = preference;
                }
            }

            // The next item to select in the unregistered view is worked out before the reload,
            // while the items being registered are still in that view.
            var nextSelectionId = PickNextAfterRemoval<Degustator>(UnregisteredDegustatorsView, toRegister)?.Id;

            await using (var db = await _dbContextFactory.CreateDbContextAsync())
            {
                foreach (var degustator in toRegister)
                {
                    // Each degustator gets a link row for the year, and its chosen preference is
                    // copied to the tracked entity. A single SaveChangesAsync then writes all of
                    // these together.
                    db.ExhibitionYearDegustators.Add(new ExhibitionYearDegustator
                    {
                        ExhibitionYearId = SelectedExhibitionYear.Id,
                        DegustatorId = degustator.Id
                    });

                    var entity = await db.Degustators.FindAsync(degustator.Id);
                    if (entity is not null)
                    {
                        entity.Preference = degustator.Preference;
                    }
                }

                await db.SaveChangesAsync();
            }

            await ReloadDegustatorsAsync();

            // After the reload the instances are new, so both selections are found again by Id.
            // The first newly registered degustator is selected on the registered side, and the
            // precomputed neighbour, or nothing, on the unregistered side.
            SelectedRegisteredDegustator = Degustators.FirstOrDefault(d => d.Id == toRegister[0].Id);
            SelectedUnregisteredDegustator = nextSelectionId is int nextId
                ? Degustators.FirstOrDefault(d => d.Id == nextId)
                : null;
        }
    }
}
