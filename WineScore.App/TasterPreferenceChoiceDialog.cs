/*
 * Lets the user pick a wine preference for each listed taster in a grid whose rows offer two check
 * boxes that exclude each other. Each row clears its other flag when one is set and derives its
 * choice from the two flags, with neither set meaning no preference. On OK, the dialog collects
 * every row's choice into Result, keyed by taster, and closes with a true dialog result.
 */
using System.Windows;
using Wpf.Ui.Controls;
using WineScore.Data.Entities;

namespace WineScore.App;

public sealed class TasterPreferenceChoiceRow : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isWhite;
    private bool _isRed;

    public TasterPreferenceChoiceRow(Degustator degustator)
    {
        Degustator = degustator;
    }

    public Degustator Degustator { get; }
    public string Name => Degustator.Name;

    public bool IsWhite
    {
        get => _isWhite;
        set
        {
            // Setting this to true clears IsRed through its setter, so IsRed raises its own change
            // notice. The early return on an unchanged value stops the two setters from calling
            // each other again.
            if (value == _isWhite) return;
            _isWhite = value;
            if (value) IsRed = false;
            OnPropertyChanged(nameof(IsWhite));
        }
    }

    public bool IsRed
    {
        get => _isRed;
        set
        {
            if (value == _isRed) return;
            _isRed = value;
            // Mirrors IsWhite: checking red unchecks white, while unchecking leaves the other flag
            // alone.
            if (value) IsWhite = false;
            OnPropertyChanged(nameof(IsRed));
        }
    }

    public TasterPreference Choice => IsWhite ? TasterPreference.White : (IsRed ? TasterPreference.Red : TasterPreference.None);

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

public partial class TasterPreferenceChoiceDialog : FluentWindow
{
    /// <summary>
    /// Stays null when the dialog is cancelled; after OK it holds every listed taster, including
    /// those left without a preference.
    /// </summary>
    public IReadOnlyDictionary<Degustator, TasterPreference>? Result { get; private set; }
    private readonly List<TasterPreferenceChoiceRow> _rows;

    public TasterPreferenceChoiceDialog(IReadOnlyList<Degustator> degustators)
    {
        InitializeComponent();

        _rows = degustators.Select(d => new TasterPreferenceChoiceRow(d)).ToList();
        RowsGrid.ItemsSource = _rows;

        // Names the taster when only one is listed, and otherwise gives the count.
        MessageText.Text = _rows.Count == 1
            ? $"Hodnotitel „{_rows[0].Name}“ nemá nastavenou preferenci vína. Chcete ji nastavit? (nezaškrtnuté necháte bez preference)"
            : $"{_rows.Count} hodnotitelů nemá nastavenou preferenci vína. Chcete ji nastavit? (nezaškrtnuté necháte bez preference)";
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        Result = _rows.ToDictionary(r => r.Degustator, r => r.Choice);
        DialogResult = true;
    }
}
