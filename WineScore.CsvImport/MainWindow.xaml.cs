/*
 * Lets the user load a CSV file, pair each of its columns with a target field for the chosen
 * record kind, then preview or write the import. A successful read stores the table in _source and
 * RebuildMappingRows turns its headers into _mappingRows, which the grid edits in place. Both the
 * analysis and the save turn the grid into column mappings through BuildMappings, and both run
 * through RunAsync, which blocks the buttons and shows the overlay until the background work ends.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace WineScore.CsvImport;

public partial class MainWindow : Window
{
    /// <summary>
    /// The first entry is the kind preselected by the constructor.
    /// </summary>
    private static readonly ImportKindOption[] KindOptions =
    [
        new(ImportKind.Winemaker, "Dodavatelé"),
        new(ImportKind.Degustator, "Hodnotitelé"),
        new(ImportKind.Note, "Poznámky"),
    ];

    /// <summary>
    /// Stays null until a file reads successfully; every handler that needs data returns early
    /// while it is null.
    /// </summary>
    private SourceTable? _source;
    /// <summary>
    /// Holds one entry per header, in header order, and is replaced whenever the file or the kind
    /// changes.
    /// </summary>
    private List<MappingRow> _mappingRows = [];

    public MainWindow()
    {
        InitializeComponent();
        KindCombo.ItemsSource = KindOptions;
        KindCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// The cast relies on an item being selected, which the constructor ensures by selecting index
    /// 0.
    /// </summary>
    private ImportKind SelectedKind => ((ImportKindOption)KindCombo.SelectedItem).Kind;

    private void OnBrowseFile(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "Vyberte soubor CSV",
            Filter = "Soubory CSV (*.csv)|*.csv|Všechny soubory (*.*)|*.*"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // If the read throws, _source keeps the previous table and the file box and grid are
            // left alone, so the earlier file stays in effect.
            _source = CsvSourceReader.Read(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Soubor se nepodařilo načíst:\n" + ex.Message, "WineScore - Import", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        FileBox.Text = dialog.FileName;
        LogBox.Clear();
        // The header row is not counted, as the reader keeps it apart from Rows.
        StatusText.Text = $"Načteno {_source.Rows.Count} řádků, {_source.Headers.Count} sloupců. Přiřaďte sloupcům cílová pole.";
        RebuildMappingRows();
    }

    private void OnKindChanged(object sender, SelectionChangedEventArgs e) => RebuildMappingRows();

    /// <summary>
    /// One row per source column; the target field offered and guessed depends on the import kind,
    /// so a kind change starts the mapping afresh.
    /// </summary>
    private void RebuildMappingRows()
    {
        // Also reached from a kind change made before any file is loaded, where there is nothing
        // to map yet.
        if (_source is null)
        {
            return;
        }

        IReadOnlyList<DestinationField> fields = ImportFields.For(SelectedKind);
        FieldColumn.ItemsSource = fields;
        // The column index is stored alongside the header, so two columns with the same header
        // still map to different positions.
        _mappingRows = _source.Headers
            .Select((header, index) => new MappingRow
            {
                SourceColumnIndex = index,
                SourceColumn = header,
                SelectedField = ImportFields.GuessField(header, fields, SelectedKind),
            })
            .ToList();
        MappingGrid.ItemsSource = _mappingRows;
        AnalyzeButton.IsEnabled = true;
        ImportButton.IsEnabled = true;
    }

    private List<ColumnMapping> BuildMappings()
    {
        // A pending cell edit is committed first, so the last choice in the grid counts.
        MappingGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Columns left without a field or set to None are dropped; for three columns with the
        // middle one set to None, this yields mappings for indexes 0 and 2.
        return _mappingRows
            .Where(r => r.SelectedField is not null && r.SelectedField.Key != ImportFields.None)
            .Select(r => new ColumnMapping(r.SourceColumnIndex, r.SelectedField!.Key))
            .ToList();
    }

    private async void OnAnalyze(object sender, RoutedEventArgs e)
    {
        if (_source is null)
        {
            return;
        }

        // The inputs are read on the UI thread before the work moves to the background.
        ImportKind kind = SelectedKind;
        // Copied to a local so the background work keeps this table even if another file is loaded
        // meanwhile.
        SourceTable source = _source;
        List<ColumnMapping> mappings = BuildMappings();
        await RunAsync("Analyzuji soubor...", "Probíhá analýza...", async () =>
        {
            // Task.Run unwraps the task returned by the async method, so the await yields the
            // summary itself.
            CsvImportSummary summary = await Task.Run(() => CsvImportService.AnalyzeAsync(kind, source, mappings, AppendLog));
            LogBox.AppendText(Environment.NewLine +
                $"Shrnutí: naimportuje se {summary.Imported}, přeskočí se {summary.Skipped}." + Environment.NewLine +
                $"Toto je jen náhled - nic se zatím nezapsalo. Klikněte na „{ImportButton.Content}“.");
            LogBox.ScrollToEnd();
            StatusText.Text = "Analýza dokončena - výše vidíte, co se naimportuje a co se přeskočí.";
        });
    }

    private async void OnSaveImport(object sender, RoutedEventArgs e)
    {
        if (_source is null)
        {
            return;
        }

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

        // Built before RunAsync starts, as BuildMappings and SelectedKind read controls and must
        // run on the UI thread.
        CsvImportOptions options = new(SelectedKind, _source, BuildMappings(), dialog.FileName);
        await RunAsync("Ukládám import...", "Probíhá import...", async () =>
        {
            CsvImportSummary summary = await Task.Run(() => CsvImportService.RunAsync(options, AppendLog));
            StatusText.Text = $"Hotovo - naimportováno {summary.Imported}, přeskočeno {summary.Skipped}.";
            MessageBox.Show(
                $"Data pro import uložena.\n\nNaimportováno: {summary.Imported}\nPřeskočeno: {summary.Skipped}\n\n" +
                $"Výstupní soubor:\n{options.OutputSqlitePath}\n\n" +
                "Tento soubor teď v aplikaci WineScore použijte přes Číselníky -> Importovat data ze zálohy.",
                "WineScore - Import", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    /// <summary>
    /// Shows the progress overlay and the log while <paramref name="work"/> runs, and reports a
    /// failure in the log and a message box.
    /// </summary>
    private async Task RunAsync(string overlayText, string statusText, Func<Task> work)
    {
        // Disabling both buttons keeps a second analysis or save from starting while one is
        // running; the finally block turns them back on.
        AnalyzeButton.IsEnabled = false;
        ImportButton.IsEnabled = false;
        LogBox.Clear();
        StatusText.Text = statusText;
        ProgressOverlayText.Text = overlayText;
        ProgressOverlay.Visibility = Visibility.Visible;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Operace selhala.";
            LogBox.AppendText("CHYBA: " + ex.Message + Environment.NewLine);
            MessageBox.Show("Operace selhala:\n" + ex.Message, "WineScore - Import", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ProgressOverlay.Visibility = Visibility.Collapsed;
            AnalyzeButton.IsEnabled = true;
            ImportButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Log callbacks come from a pool thread, so they go through the dispatcher.
    /// </summary>
    private void AppendLog(string message) => Dispatcher.Invoke(() =>
    {
        // Dispatcher.Invoke waits until the line is appended, so messages reach the log in the
        // order they were sent.
        LogBox.AppendText(message + Environment.NewLine);
        LogBox.ScrollToEnd();
    });
}
