/*
 * Shows a dialog for one sample where each taster may enter an optional points value. It keeps a
 * live average and a range warning up to date, and on OK it returns the average through Result.
 * Rows are built from the taster names and bound to the grid. Each committed cell edit schedules a
 * recompute, and OnOk checks the range again before closing, so the warning alone never blocks
 * anything.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Wpf.Ui.Controls;
using WineScore.App.ViewModels;

namespace WineScore.App;

public partial class AverageScoreDialog : FluentWindow
{
    private readonly decimal _pointsMin;
    private readonly decimal _pointsMax;

    public ObservableCollection<TasterAverageRow> Rows { get; }
    public decimal? Result { get; private set; }

    public AverageScoreDialog(
        string sampleLabel,
        IEnumerable<string> tasterNames,
        decimal pointsMin,
        decimal pointsMax)
    {
        InitializeComponent();
        _pointsMin = pointsMin;
        _pointsMax = pointsMax;
        SampleLabelText.Text = sampleLabel;
        RangeHintText.Text = $"Rozsah bodů pro tento ročník: {_pointsMin}–{_pointsMax}";
        PointsColumn.Header = $"Body ({_pointsMin}–{_pointsMax})";
        Rows = new ObservableCollection<TasterAverageRow>(
            tasterNames.Select(name => new TasterAverageRow { Name = name }));
        TasterGrid.ItemsSource = Rows;
    }

    private void TasterGrid_CellEditEnding(object? sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
    {
        // A cancelled edit leaves Points unchanged, so there is nothing to recompute.
        if (e.EditAction != System.Windows.Controls.DataGridEditAction.Commit)
        {
            return;
        }

        // CellEditEnding is raised before the edited value is written to the row, so the recompute
        // is deferred until after the binding has updated Points.
        Dispatcher.BeginInvoke(new Action(UpdateAverageDisplay), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void UpdateAverageDisplay()
    {
        var entered = Rows.Where(r => r.Points is not null)
            .Select(r => r.Points!.Value)
            .ToList();

        // The display rounds to one decimal and uses a comma, e.g. 85, 86 and 88 average 86.333…,
        // shown as 86,3. If the culture already uses a comma, the Replace does nothing.
        AverageValueText.Text = entered.Count == 0
            ? "—"
            : entered.Average().ToString("0.#").Replace('.', ',');

        // Both bounds are inclusive, so a value equal to _pointsMin or _pointsMax is accepted.
        var outOfRange = entered.Any(v => v < _pointsMin || v > _pointsMax);
        RangeWarningText.Text = outOfRange
            ? $"Některé zadané body jsou mimo rozsah {_pointsMin}–{_pointsMax}."
            : string.Empty;
        RangeWarningText.Visibility = outOfRange ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Any out-of-range entry rejects the whole dialog, and blank rows are ignored.
        var invalid = Rows.FirstOrDefault(r => r.Points is not null
            && (r.Points.Value < _pointsMin || r.Points.Value > _pointsMax));
        if (invalid is not null)
        {
            System.Windows.MessageBox.Show($"Body musí být v rozsahu {_pointsMin}–{_pointsMax}.",
                "WineScore", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var entered = Rows.Where(r => r.Points is not null).Select(r => r.Points!.Value).ToList();
        if (entered.Count == 0)
        {
            System.Windows.MessageBox.Show("Zadejte body alespoň od jednoho hodnotitele.",
                "WineScore", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Result holds the unrounded average (86.333… in the example above), unlike the
        // one-decimal text shown to the user.
        Result = entered.Average();
        DialogResult = true;
    }
}
