/*
 * Lets the user pick an import file, tick which of three categories to bring in and confirm, then
 * hands the work to the view model's legacy staging import. While that import runs, its progress
 * messages stream into the log box. Browsing stores the chosen path and enables the import button.
 * The import handler stops early when there is no path, no category ticked or no Yes answer.
 * During the run the button is disabled and a wait cursor is shown, and the finally block restores
 * both whether the import succeeds or throws.
 */
using WineScore.App.ViewModels;

namespace WineScore.App;

public partial class LegacyImportDialog : Wpf.Ui.Controls.FluentWindow
{
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Stays null until OnBrowseFile gets a file, and OnImport does nothing while it is null.
    /// </summary>
    private string? _stagingPath;

    public LegacyImportDialog(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
    }

    private void OnBrowseFile(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "WineScore import (*.wsimport)|*.wsimport"
        };
        // ShowDialog returns bool?, so Cancel (false) and null both count as no choice and leave
        // the previous path and button state untouched.
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        _stagingPath = dialog.FileName;
        FileBox.Text = dialog.FileName;
        ImportButton.IsEnabled = true;
    }

    private async void OnImport(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_stagingPath == null)
        {
            return;
        }

        // IsChecked is bool?, so an indeterminate (null) box counts as not selected here.
        bool winemakers = ImportWinemakersBox.IsChecked == true;
        bool degustators = ImportDegustatorsBox.IsChecked == true;
        bool notes = ImportNotesBox.IsChecked == true;

        if (!winemakers && !degustators && !notes)
        {
            System.Windows.MessageBox.Show(
                "Zaškrtněte aspoň jednu kategorii k importu.",
                "WineScore",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            "Opravdu chcete tato data importovat? Operaci nelze jednoduše vzít zpět - doporučujeme mít předtím zálohu databáze.",
            "WineScore",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // Disabled before the await so a second click cannot start a parallel import; the finally
        // block enables it again.
        ImportButton.IsEnabled = false;
        LogBox.Clear();
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // Dispatcher.Invoke lets the progress callback write to LogBox from whatever thread
            // raises it; each message becomes one line and the box scrolls to show it.
            var summary = await _viewModel.ImportLegacyStagingAsync(
                _stagingPath, winemakers, degustators, notes,
                message => Dispatcher.Invoke(() =>
                {
                    LogBox.AppendText(message + Environment.NewLine);
                    LogBox.ScrollToEnd();
                }));
            System.Windows.MessageBox.Show(
                $"Import dokončen.\n\n" +
                $"Dodavatelé: {summary.WinemakersImported} (přeskočeno {summary.WinemakersSkipped})\n" +
                $"Hodnotitelé: {summary.DegustatorsImported} (přeskočeno {summary.DegustatorsSkipped})\n" +
                $"Poznámky: {summary.NotesImported} (přeskočeno {summary.NotesSkipped})",
                "WineScore",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // The error also goes into the log so it stays visible after the message box is
            // closed.
            LogBox.AppendText("CHYBA: " + ex.Message + Environment.NewLine);
            System.Windows.MessageBox.Show(
                "Import selhal:\n" + ex.Message,
                "WineScore",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            // Setting null hands cursor choice back to the individual elements.
            System.Windows.Input.Mouse.OverrideCursor = null;
            ImportButton.IsEnabled = true;
        }
    }
}
