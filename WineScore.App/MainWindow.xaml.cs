/*
 * Code-behind for the main window, which passes grid selections and dialog results to
 * MainViewModel, where the data and its database work live. Lookup handlers open one shared
 * LookupEditorWindow and give it column definitions plus the matching view-model commands. Delete
 * handlers call a bulk method when more than one row is selected and the single-item command
 * otherwise. Committed cell edits are saved later at background dispatcher priority. Changes to
 * the whole database file go through RunDatabaseChangeAsync, which shows a wait cursor, reloads
 * the data and reports any failure. Reports render behind a busy dialog, and the preview is then
 * shown modally.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using QuestPDF.Fluent;
using Wpf.Ui.Controls;
using WineScore.App.Services;
using WineScore.App.ViewModels;
using WineScore.App.Views;
using WineScore.Data.Entities;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace WineScore.App;

public partial class MainWindow : FluentWindow
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // Loading starts on Loaded rather than in the constructor, so the constructor never waits
        // on the database.
        Loaded += async (_, _) => await _viewModel.InitializeAsync();
    }

    /// <summary>
    /// Shows a busy dialog while the report renders, then its preview with print, PDF and, when
    /// given, Excel export.
    /// </summary>
    public async Task ShowReportPreviewAsync(Func<Document> build, string title, string defaultFileNameBase, Action<string>? exportExcel)
    {
        // Show is modeless, so the await below can run while the busy dialog stays visible.
        var busy = new BusyDialog { Owner = this };
        busy.Show();
        ReportPreviewWindow preview;
        try
        {
            // build() runs inside the try, so the busy dialog is closed even when building or
            // loading throws. The exception then propagates, and the preview is never shown.
            preview = new ReportPreviewWindow(build(), title, defaultFileNameBase, exportExcel) { Owner = this };
            await preview.LoadAsync();
        }
        finally
        {
            busy.Close();
        }

        // The preview opens only after the busy dialog has closed, so just one of the two is on
        // screen, and this call blocks until the preview closes.
        preview.ShowDialog();
    }

    /// <summary>
    /// OfType keeps only items of type T, so rows of any other type, such as a DataGrid new-item
    /// placeholder, are dropped from the list.
    /// </summary>
    private static List<T> Selected<T>(DataGrid grid) => grid.SelectedItems.OfType<T>().ToList();

    /// <summary>
    /// Only a Yes answer returns true.
    /// </summary>
    private bool Confirm(string message) =>
        MessageBox.Show(this, message, "WineScore", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    // ---- Databáze ----

    /// <summary>
    /// A copy given to someone else never carries this installation's licence.
    /// </summary>
    private async void OnSaveDatabaseCopy(object sender, RoutedEventArgs e)
    {
        // The suggested name carries the current date as yyyy-MM-dd.
        var dialog = new SaveFileDialog
        {
            FileName = $"WineScore_{DateTime.Now:yyyy-MM-dd}.sqlite",
            Filter = "Databáze WineScore (*.sqlite)|*.sqlite"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        // Only the main .sqlite file is copied below, not any -wal file, so the checkpoint runs
        // first.
        await _viewModel.CheckpointDatabaseAsync();
        var source = await _viewModel.GetDatabaseFilePathAsync();
        if (ExportGuard.TryRun(this, () =>
            {
                File.Copy(source, dialog.FileName, overwrite: true);
                // The licence is stripped from the copy only, never from the database in use.
                DatabaseLicenseGuard.StripLicense(dialog.FileName);
            }))
        {
            MessageBox.Show(this, "Kopie databáze uložena (bez licence této instalace).", "WineScore", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Replaces the current database with a chosen file, such as an automatic backup; the licence
    /// stays with this installation, so its own is restored and a foreign one removed.
    /// </summary>
    private async void OnOpenDatabaseFile(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Databáze WineScore (*.sqlite)|*.sqlite|Všechny soubory (*.*)|*.*",
            InitialDirectory = Directory.Exists(AppPaths.BackupDirectory) ? AppPaths.BackupDirectory : string.Empty
        };
        // Because of the short-circuit, the confirmation is asked only after a file has been
        // chosen.
        if (dialog.ShowDialog(this) != true
            || !Confirm("Současná data programu se nahradí daty z vybraného souboru. Pokračovat?"))
            return;

        await RunDatabaseChangeAsync(async () =>
        {
            var target = await _viewModel.GetDatabaseFilePathAsync();
            // The licence code is read before the file is overwritten. A null result means this
            // installation had none, so any licence the chosen file carries is stripped below.
            var licenseCode = DatabaseLicenseGuard.ReadRegisteredLicenseCode(target);
            // Pooled connections are cleared so that no open connection still holds the file
            // during the delete and copy.
            SqliteConnection.ClearAllPools();
            // The old -wal and -shm files would otherwise be replayed onto the new file.
            File.Delete(target + "-wal");
            File.Delete(target + "-shm");
            // The target path stays the same, so the rest of the program keeps using one database
            // path.
            File.Copy(dialog.FileName, target, overwrite: true);
            await _viewModel.MigrateDatabaseFileAsync();
            if (licenseCode is null)
                DatabaseLicenseGuard.StripLicense(target);
            else
                DatabaseLicenseGuard.RestoreLicense(target, licenseCode);
        });
    }

    private async void OnNewDatabase(object sender, RoutedEventArgs e)
    {
        var dialog = new ConfirmDeleteDialog(
            "Opravdu smazat všechna data programu (výstavy, vzorky, hodnotitele i číselníky) a začít s novou databází? Licence zůstane zachována.",
            "Určitě chci smazat všechna data",
            "Smazat vše")
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
            return;

        // The method group is passed as the change to run, so it gets the same wait cursor, reload
        // and error message as opening a file.
        await RunDatabaseChangeAsync(_viewModel.ReinitializeDatabaseAsync);
    }

    /// <summary>
    /// Runs a change of the whole database file and loads the program's data again.
    /// </summary>
    private async Task RunDatabaseChangeAsync(Func<Task> change)
    {
        // The wait cursor is reset in finally, so it clears after both success and failure.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            await change();
            // The data is reloaded only when the change succeeded; if the change throws, this line
            // is skipped.
            await _viewModel.InitializeAsync();
        }
        catch (Exception ex)
        {
            // Failures from both the change and the reload are shown here, so they do not reach
            // the global unhandled-exception handler. The top-level message is shown, not the
            // innermost one.
            MessageBox.Show(this, "Operace s databází selhala:\n" + ex.Message, "WineScore", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void OnExit(object sender, RoutedEventArgs e) => Close();

    // ---- Číselníky ----

    private static readonly DataGridLength Star = new(1, DataGridLengthUnitType.Star);
    /// <summary>
    /// Narrow is a fixed 120 device-independent pixels, and Star columns share the remaining width.
    /// </summary>
    private static readonly DataGridLength Narrow = new(120);

    private void ShowLookup(string title, IEnumerable items, IReadOnlyList<LookupColumn> columns, ICommand newCommand,
        ICommand editCommand, ICommand deleteCommand, Action<object?> setSelected, Func<IReadOnlyList<object>, Task>? bulkDelete = null)
    {
        // The lookup editor is modal with this window as owner, so its changes are done before
        // control returns.
        new LookupEditorWindow(title, items, columns, newCommand, editCommand, deleteCommand, setSelected, bulkDelete) { Owner = this }
            .ShowDialog();
    }

    /// <summary>
    /// "WineType.Name" is written as a string because nameof cannot produce a nested binding path.
    /// </summary>
    private void OnGrapeVarieties(object sender, RoutedEventArgs e) =>
        ShowLookup("Odrůdy", _viewModel.GrapeVarieties,
            [new("Zkratka", nameof(GrapeVariety.Abbreviation), Narrow), new("Název", nameof(GrapeVariety.Name), Star), new("Typ vína", "WineType.Name", Narrow)],
            _viewModel.NewGrapeVarietyCommand, _viewModel.EditGrapeVarietyCommand, _viewModel.DeleteGrapeVarietyCommand,
            item => _viewModel.SelectedGrapeVariety = item as GrapeVariety);

    private void OnWineTypes(object sender, RoutedEventArgs e) =>
        ShowLookup("Typy vína", _viewModel.WineTypes, [new("Název", nameof(WineType.Name), Star)],
            _viewModel.NewWineTypeCommand, _viewModel.EditWineTypeCommand, _viewModel.DeleteWineTypeCommand,
            item => _viewModel.SelectedWineType = item as WineType);

    private void OnWinePredicates(object sender, RoutedEventArgs e) =>
        ShowLookup("Přívlastky", _viewModel.WinePredicates, [new("Název", nameof(WinePredicate.Name), Star)],
            _viewModel.NewWinePredicateCommand, _viewModel.EditWinePredicateCommand, _viewModel.DeleteWinePredicateCommand,
            item => _viewModel.SelectedWinePredicate = item as WinePredicate);

    private void OnMunicipalities(object sender, RoutedEventArgs e) =>
        ShowLookup("Obce", _viewModel.Municipalities,
            [new("Název", nameof(Municipality.Name), Star), new("PSČ", nameof(Municipality.PostalCode), Narrow)],
            _viewModel.NewMunicipalityCommand, _viewModel.EditMunicipalityCommand, _viewModel.DeleteMunicipalityCommand,
            item => _viewModel.SelectedMunicipality = item as Municipality);

    private void OnNotes(object sender, RoutedEventArgs e) =>
        ShowLookup("Poznámky", _viewModel.Notes, [new("Text", nameof(Note.Text), Star)],
            _viewModel.NewNoteCommand, _viewModel.EditNoteCommand, _viewModel.DeleteNoteCommand,
            item => _viewModel.SelectedNote = item as Note,
            items => _viewModel.DeleteNotesAsync(items.Cast<Note>().ToList()));

    private void OnLegacyImport(object sender, RoutedEventArgs e) =>
        new LegacyImportDialog(_viewModel) { Owner = this }.ShowDialog();

    // ---- Dodavatelé a vzorky ----

    private async void OnDeleteWinemakers(object sender, RoutedEventArgs e)
    {
        var selected = Selected<Winemaker>(WinemakersGrid);
        // With zero or one row selected, the single-item command gets a null parameter, so the row
        // it deletes is not taken from this list.
        if (selected.Count > 1)
            await _viewModel.DeleteWinemakersAsync(selected);
        else
            await _viewModel.DeleteWinemakerCommand.ExecuteAsync(null);
    }

    private async void OnNewDegustatorFromWinemaker(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no winemaker is selected.
        if (_viewModel.SelectedWinemaker is { } winemaker)
            await _viewModel.NewDegustatorFromWinemakerCommand.ExecuteAsync(winemaker);
    }

    private async void OnEditWinemaker(object sender, MouseButtonEventArgs e) =>
        await _viewModel.EditWinemakerCommand.ExecuteAsync(null);

    private async void OnDeleteSamples(object sender, RoutedEventArgs e)
    {
        var selected = Selected<Sample>(SamplesGrid);
        if (selected.Count > 1)
            await _viewModel.DeleteSamplesAsync(selected);
        else
            await _viewModel.DeleteSampleCommand.ExecuteAsync(null);
    }

    private async void OnEditSample(object sender, MouseButtonEventArgs e) =>
        await _viewModel.EditSampleCommand.ExecuteAsync(null);

    // ---- Alokace ke stolům ----

    private async void OnAllocateSamples(object sender, RoutedEventArgs e) =>
        await _viewModel.AllocateSamplesCommand.ExecuteAsync(Selected<Sample>(UnallocatedGrid));

    private async void OnDeallocateSamples(object sender, RoutedEventArgs e) =>
        await _viewModel.DeallocateSamplesCommand.ExecuteAsync(Selected<Sample>(AllocatedGrid));

    // ---- Registrace ----

    private async void OnRegisterDegustators(object sender, RoutedEventArgs e) =>
        await _viewModel.RegisterDegustatorsCommand.ExecuteAsync(Selected<Degustator>(UnregisteredGrid));

    private async void OnUnregisterDegustators(object sender, RoutedEventArgs e) =>
        await _viewModel.UnregisterDegustatorsCommand.ExecuteAsync(Selected<Degustator>(RegisteredGrid));

    /// <summary>
    /// This handler always uses the bulk method, even when only one row is selected.
    /// </summary>
    private async void OnDeleteUnregisteredDegustators(object sender, RoutedEventArgs e) =>
        await _viewModel.DeleteDegustatorsAsync(Selected<Degustator>(UnregisteredGrid));

    /// <summary>
    /// The chosen preference reaches the row only after the edit is committed, so it is saved at
    /// background priority.
    /// </summary>
    private void OnRegisteredDegustatorCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // The async lambda wrapped in an Action runs as async void, so an exception from the save
        // is raised on the dispatcher rather than returned to this handler.
        if (e.EditAction == DataGridEditAction.Commit && e.Row.Item is Degustator degustator)
            Dispatcher.BeginInvoke(new Action(async () => await _viewModel.SaveDegustatorPreferenceAsync(degustator)), DispatcherPriority.Background);
    }

    // ---- Obsazení stolů ----

    private async void OnDeleteDegustators(object sender, RoutedEventArgs e)
    {
        var selected = Selected<Degustator>(DegustatorsGrid);
        if (selected.Count > 1)
            await _viewModel.DeleteDegustatorsAsync(selected);
        else
            await _viewModel.DeleteDegustatorCommand.ExecuteAsync(null);
    }

    private async void OnEditDegustator(object sender, MouseButtonEventArgs e) =>
        await _viewModel.EditDegustatorCommand.ExecuteAsync(null);

    private async void OnAssignDegustators(object sender, RoutedEventArgs e) =>
        await _viewModel.AssignDegustatorCommand.ExecuteAsync(Selected<Degustator>(DegustatorsGrid));

    private async void OnRemoveCommitteeTasters(object sender, RoutedEventArgs e) =>
        await _viewModel.RemoveCommitteeTasterCommand.ExecuteAsync(Selected<KomiseDegustator>(CommitteeTastersGrid));

    private void OnAutomaticSeating(object sender, RoutedEventArgs e) =>
        new AutomaticSeatingDialog(_viewModel) { Owner = this }.ShowDialog();

    private async void OnResetSeating(object sender, RoutedEventArgs e)
    {
        if (Confirm("Opravdu odebrat všechny hodnotitele od všech stolů této výstavy?"))
            await _viewModel.ResetCommitteeSeatingAsync();
    }

    // ---- Hodnocení u stolů ----

    private void OnCommitteeScoreCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // As with tasters' preferences, the save runs at background priority after the edit has
        // been committed, so the row it saves holds the new points.
        if (e.EditAction == DataGridEditAction.Commit && e.Row.Item is CommitteeScoreRow row)
            Dispatcher.BeginInvoke(new Action(async () => await _viewModel.CommitCommitteeScoreAsync(row)), DispatcherPriority.Background);
    }

    /// <summary>
    /// Enters the selected sample's points as the average of the points each taster at the table
    /// gave.
    /// </summary>
    private async void OnAverageScore(object sender, RoutedEventArgs e)
    {
        // Both a selected row and a selected year are needed, because the year's PointsMin and
        // PointsMax set the range the dialog allows.
        if (CommitteeScoreGrid.SelectedItem is not CommitteeScoreRow row || _viewModel.SelectedExhibitionYear is not { } year)
            return;

        // When a sample has no grape variety, the title ends with the dash and nothing after it.
        var dialog = new AverageScoreDialog(
            $"Vzorek {row.Sample.CompetitionNumber} – {row.Sample.GrapeVariety?.Name}",
            _viewModel.CommitteeTasters.Select(k => k.Degustator.Name),
            year.PointsMin,
            year.PointsMax)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
            return;

        // The average is written to the row and saved through the same path a committed cell edit
        // uses.
        row.Points = dialog.Result;
        await _viewModel.CommitCommitteeScoreAsync(row);
    }

    private async void OnResetScores(object sender, RoutedEventArgs e)
    {
        // The confirmation is needed because every score and award of the current exhibition is
        // removed.
        if (Confirm("Opravdu smazat všechna hodnocení a ocenění této výstavy?"))
            await _viewModel.ResetScoresForCurrentExhibitionAsync();
    }

    // ---- Výsledky a medaile ----

    private void OnSortByPoints(object sender, RoutedEventArgs e) => _viewModel.SortScoreOverviewByPoints();

    private void OnSortByCommitteeDisplayOrder(object sender, RoutedEventArgs e) => _viewModel.SortScoreOverviewByCommitteeDisplayOrder();

    private async void OnEditScore(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedScoreOverviewRow is not { } row)
            return;

        var dialog = new ScoreEditDialog(row.Points, row.Note) { Owner = this };
        // A null note from the dialog is passed as an empty string, so the update never receives
        // null.
        if (dialog.ShowDialog() == true)
            await _viewModel.UpdateScoreOverviewRowAsync(row, dialog.Points, dialog.Note ?? string.Empty);
    }
}
