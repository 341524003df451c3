/*
 * Provides a WPF front end: the user picks a legacy export folder, a preview analysis runs
 * automatically, and the checked tables can then be saved to a .wsimport file. Both operations run
 * LegacyImportService on a thread-pool thread and marshal each log message back through
 * Dispatcher.Invoke. A progress overlay covers the window while work runs, and the import button
 * state is recomputed when the work finishes.
 */
using Microsoft.Win32;
using System.Windows;

namespace WineScore.LegacyImport
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only when the user confirms the save dialog; it keeps the last chosen output path.
        /// </summary>
        private string? _outputPath;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Exceptions from the analysis are caught inside RunAnalysisAsync, so this async void
        /// handler cannot crash the dispatcher through it.
        /// </summary>
        private async void OnBrowseFolder(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dialog = new()
            {
                Title = "Vyberte složku s exportem z aplikace red stars (BDE)"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            FolderBox.Text = dialog.FolderName;
            // The button state is refreshed for the new folder, but RunAnalysisAsync disables the
            // button again until the preview ends.
            UpdateImportButtonState();
            await RunAnalysisAsync(dialog.FolderName);
        }

        private async Task RunAnalysisAsync(string folderPath)
        {
            ImportButton.IsEnabled = false;
            LogBox.Clear();
            LogBox.AppendText("Analyzuji obsah složky..." + Environment.NewLine);
            StatusText.Text = "Probíhá analýza...";
            ProgressOverlayText.Text = "Analyzuji databázi...";
            ProgressOverlay.Visibility = Visibility.Visible;

            try
            {
                // Task.Run keeps the Paradox reads and SQLite writes off the UI thread.
                // Dispatcher.Invoke blocks the worker until each line is appended, so log order is
                // preserved.
                LegacyImportSummary summary = await Task.Run(() => LegacyImportService.AnalyzeAsync(folderPath, message =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        LogBox.AppendText(message + Environment.NewLine);
                        LogBox.ScrollToEnd();
                    });
                }));

                // After the await the code is back on the UI thread, so controls are touched
                // directly; the hint quotes the button's current caption.
                LogBox.AppendText(Environment.NewLine +
                    $"Shrnutí: dodavatelé {summary.WinemakersImported} (přeskočeno {summary.WinemakersSkipped}), " +
                    $"hodnotitelé {summary.DegustatorsImported} (přeskočeno {summary.DegustatorsSkipped}), " +
                    $"poznámky {summary.NotesImported} (přeskočeno {summary.NotesSkipped})." + Environment.NewLine +
                    $"Toto je jen náhled - nic se zatím nezapsalo. Zaškrtněte, co chcete importovat, a klikněte na „{ImportButton.Content}“.");
                LogBox.ScrollToEnd();
                StatusText.Text = "Analýza dokončena - níže vidíte, co se naimportuje a co se přeskočí.";
            }
            catch (Exception ex)
            {
                // A failed preview is only logged, with no message box, and the user can still
                // start an import.
                LogBox.AppendText("Analýza selhala: " + ex.Message + Environment.NewLine);
                StatusText.Text = "Analýza selhala.";
            }
            finally
            {
                // Runs after success or failure, so the overlay always hides and the button
                // reflects the current folder and checkboxes.
                ProgressOverlay.Visibility = Visibility.Collapsed;
                UpdateImportButtonState();
            }
        }

        /// <summary>
        /// Importing needs a folder and at least one checked table. Re-evaluated also whenever the
        /// user ticks or unticks a table.
        /// </summary>
        private void UpdateImportButtonState()
        {
            // IsChecked is a nullable bool; comparing with true treats an indeterminate checkbox
            // as unchecked.
            ImportButton.IsEnabled = !string.IsNullOrEmpty(FolderBox.Text)
                && (ImportWinemakersBox.IsChecked == true || ImportDegustatorsBox.IsChecked == true || ImportNotesBox.IsChecked == true);
        }

        private void OnTableSelectionChanged(object sender, RoutedEventArgs e) => UpdateImportButtonState();

        private async void OnSaveImport(object sender, RoutedEventArgs e)
        {
            // The default file name carries the current date and time to the minute.
            SaveFileDialog dialog = new()
            {
                Title = "Uložit importovaná data jako",
                FileName = $"WineScore_import_{DateTime.Now:yyyy-MM-dd_HHmm}.wsimport",
                Filter = "WineScore import (*.wsimport)|*.wsimport"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            _outputPath = dialog.FileName;

            ImportButton.IsEnabled = false;
            LogBox.Clear();
            StatusText.Text = "Probíhá import...";
            ProgressOverlayText.Text = "Ukládám import...";
            ProgressOverlay.Visibility = Visibility.Visible;

            // The checkbox values are read on the UI thread before Task.Run. Changes made while
            // the import runs do not affect it.
            LegacyImportOptions options = new(
                FolderBox.Text,
                _outputPath,
                ImportWinemakersBox.IsChecked == true,
                ImportDegustatorsBox.IsChecked == true,
                ImportNotesBox.IsChecked == true);

            try
            {
                LegacyImportSummary summary = await Task.Run(() => LegacyImportService.RunAsync(options, message =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        LogBox.AppendText(message + Environment.NewLine);
                        LogBox.ScrollToEnd();
                    });
                }));

                StatusText.Text = $"Hotovo - dodavatelé: {summary.WinemakersImported}, hodnotitelé: {summary.DegustatorsImported}, poznámky: {summary.NotesImported}.";
                // The dialog repeats the counts and the output path so the user can locate the
                // file to load in the main application.
                MessageBox.Show(
                    $"Data pro import uložena.\n\nDodavatelé: {summary.WinemakersImported} (přeskočeno {summary.WinemakersSkipped})\n" +
                    $"Hodnotitelé: {summary.DegustatorsImported} (přeskočeno {summary.DegustatorsSkipped})\n" +
                    $"Poznámky: {summary.NotesImported} (přeskočeno {summary.NotesSkipped})\n\n" +
                    $"Výstupní soubor:\n{options.OutputSqlitePath}\n\n" +
                    "Tento soubor teď v aplikaci WineScore použijte přes Číselníky -> Importovat data ze zálohy.",
                    "WineScore - Import", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Import selhal.";
                LogBox.AppendText("CHYBA: " + ex.Message + Environment.NewLine);
                // The error is shown both in the log and in a dialog. Any partly written output
                // file is left at the chosen path.
                MessageBox.Show("Import selhal:\n" + ex.Message, "WineScore - Import", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ProgressOverlay.Visibility = Visibility.Collapsed;
                UpdateImportButtonState();
            }
        }
    }
}
