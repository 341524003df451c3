/*
 * Shows a lookup collection in a filterable grid whose columns come from LookupColumn
 * descriptions. New, edit and delete are routed to commands supplied by the caller, which act on
 * the item reported through setSelectedItem. Filtering runs on a private ListCollectionView: each
 * item's column values are joined once into a space-free search string that is cached per item.
 * Typing restarts a 200 ms timer, so the view refreshes only after a pause. Multi-row selection
 * and bulk delete are on only when a bulk-delete delegate is given, and export writes the
 * currently filtered rows to an Excel file.
 */
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using WineScore.App.Services;

namespace WineScore.App;

/// <summary>
/// BindingPath feeds both the grid binding and LookupValueAccessor when building search text, so it
/// must be a plain dotted property path that both can read.
/// </summary>
public record LookupColumn(string Header, string BindingPath, DataGridLength Width,
    IValueConverter? Converter = null);

// Resolves a possibly dot-separated property path (e.g. "Degustator.FullName") on item,
// returning null as soon as any intermediate value along the path is null.
public static class LookupValueAccessor
{
    public static object? GetValue(object item, string path)
    {
        object? current = item;
        foreach (var segment in path.Split('.'))
        {
            if (current == null)
            {
                return null;
            }
            // A property name that is not found yields null through ?. instead of throwing, so
            // that column adds nothing to the search text.
            current = current.GetType().GetProperty(segment)?.GetValue(current);
        }
        return current;
    }
}

public partial class LookupEditorWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly ICollectionView _view;
    private readonly IReadOnlyList<LookupColumn> _columns;
    private readonly ICommand _newCommand;
    private readonly ICommand _editCommand;
    private readonly ICommand _deleteCommand;
    private readonly Func<IReadOnlyList<object>, Task>? _bulkDelete;

    /// <summary>
    /// Keyed by item reference and held weakly, so entries go away with their items; a cached
    /// string is not rebuilt when an item's properties change later.
    /// </summary>
    private readonly ConditionalWeakTable<object, string> _searchTextCache = new();
    private readonly DispatcherTimer _filterDebounceTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(200)
    };

    public LookupEditorWindow(
        string title,
        IEnumerable itemsSource,
        IReadOnlyList<LookupColumn> columns,
        ICommand newCommand,
        ICommand editCommand,
        ICommand deleteCommand,
        Action<object?> setSelectedItem,
        Func<IReadOnlyList<object>, Task>? bulkDelete = null)
    {
        InitializeComponent();
        Title = title;
        _columns = columns;
        _newCommand = newCommand;
        _editCommand = editCommand;
        _deleteCommand = deleteCommand;
        _bulkDelete = bulkDelete;

        // With Single mode at most one row can be selected, so the count-greater-than-one branch
        // in OnDelete is reached only when bulk delete exists.
        Grid.SelectionMode = bulkDelete != null
            ? DataGridSelectionMode.Extended
            : DataGridSelectionMode.Single;

        foreach (var column in columns)
        {
            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = column.Header,
                Width = column.Width,
                MinWidth = column.Width.IsAbsolute ? column.Width.Value : 100,
                Binding = new Binding(column.BindingPath) { Converter = column.Converter }
            });
        }

        // A view of the window's own: the collection's default view is shared with the combos of
        // the main window and the dialogs, which the filter must not reach.
        _view = new ListCollectionView((IList)itemsSource);
        _view.Filter = FilterItem;
        Grid.ItemsSource = _view;
        // The caller's commands run with a null parameter, so they depend on the selection pushed
        // here.
        Grid.SelectionChanged += (_, _) => setSelectedItem(Grid.SelectedItem);

        _filterDebounceTimer.Tick += (_, _) =>
        {
            _filterDebounceTimer.Stop();
            _view.Refresh();
        };
    }

    private string GetSearchText(object item) =>
        _searchTextCache.GetValue(item, BuildSearchText);

    private string BuildSearchText(object item)
    {
        var raw = string.Join(" ", _columns.Select(c =>
            LookupValueAccessor.GetValue(item, c.BindingPath)?.ToString() ?? string.Empty));
        // Spaces are stripped from both the item text and the filter, so a filter of "ab c"
        // matches the value "a bc" because both become "abc". A match can also span two adjacent
        // columns.
        return raw.Replace(" ", string.Empty);
    }

    private bool FilterItem(object item)
    {
        if (string.IsNullOrWhiteSpace(FilterBox.Text))
        {
            return true;
        }
        var normalized = FilterBox.Text.Replace(" ", string.Empty);
        return GetSearchText(item).Contains(normalized, StringComparison.OrdinalIgnoreCase);
    }

    private void OnFilterChanged(object sender, TextChangedEventArgs e)
    {
        // Stop then Start restarts the interval, so Refresh runs 200 ms after the last keystroke
        // rather than once per keystroke.
        _filterDebounceTimer.Stop();
        _filterDebounceTimer.Start();
    }

    private void OnNew(object sender, RoutedEventArgs e) => _newCommand.Execute(null);

    private void OnEdit(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItems.Count == 1)
        {
            _editCommand.Execute(null);
        }
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        if (_bulkDelete != null && Grid.SelectedItems.Count > 1)
        {
            // ToList takes a snapshot of the selection, so the delegate gets a fixed list even if
            // the grid changes while it awaits.
            await _bulkDelete(Grid.SelectedItems.Cast<object>().ToList());
            return;
        }
        if (Grid.SelectedItems.Count == 1)
        {
            _deleteCommand.Execute(null);
        }
    }

    private void OnGridDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Grid.SelectedItems.Count == 1)
        {
            _editCommand.Execute(null);
        }
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = Title + ".xlsx",
            Filter = "Excel soubory (*.xlsx)|*.xlsx"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Exports _view rather than the source, so only the rows that pass the current filter are
        // written, in view order; the success message appears only when TryRun returns true.
        if (ExportGuard.TryRun(this, () =>
            LookupExporter.Export(dialog.FileName, Title, _view.Cast<object>().ToList(), _columns, false)))
        {
            MessageBox.Show("Export dokončen.", "WineScore", MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
