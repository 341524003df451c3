/*
 * Lets the user create or edit an exhibition year. A new one starts with defaults: the current
 * year and today, a 0–100 scale, a young-wine threshold of last year, and minimum counts of 4 and
 * 5. The constructor copies Result into the controls. OnOk validates the fields in order, stops at
 * the first failure with a warning, and writes back to Result only after every check passes.
 */
using System.Windows;
using WineScore.Data.Entities;

namespace WineScore.App;

public partial class ExhibitionYearDialog : Wpf.Ui.Controls.FluentWindow
{
    public ExhibitionYear Result { get; }

    public ExhibitionYearDialog(ExhibitionYear? existing, string defaultName)
    {
        InitializeComponent();
        Result = existing ?? new ExhibitionYear
        {
            Year = DateTime.Now.Year,
            Date = DateTime.Today,
            PointsMin = 0,
            PointsMax = 100,
            YoungWineVintageThreshold = DateTime.Now.Year - 1,
            CollectionMinSampleCount = 4,
            VarietyWinnerMinSampleCount = 5
        };
        Title = existing == null ? "Nová výstava/hodnocení" : "Upravit výstavu/hodnocení";

        // When editing, a null Name also falls back to defaultName.
        NameBox.Text = existing?.Name ?? defaultName;
        DateBox.SelectedDate = Result.Date;
        // The scale has only two choices. Any PointsMax other than 20, for example 50, shows as
        // 100 and is saved as 100.
        Points20RadioButton.IsChecked = Result.PointsMax == 20;
        Points100RadioButton.IsChecked = Result.PointsMax != 20;
        YoungWineVintageThresholdBox.Text = Result.YoungWineVintageThreshold.ToString();
        // A null minimum shows as an empty box, and OnOk maps an empty box back to null.
        CollectionMinSampleCountBox.Text = Result.CollectionMinSampleCount?.ToString() ?? string.Empty;
        VarietyWinnerMinSampleCountBox.Text = Result.VarietyWinnerMinSampleCount.ToString();
        IgnoreVintageForVarietyWinnerBox.IsChecked = Result.IgnoreVintageForVarietyWinner;
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    void OnOk(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            MessageBox.Show("Zadejte název.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (DateBox.SelectedDate is null)
        {
            MessageBox.Show("Zadejte datum konání.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Any integer that parses is accepted here; there is no range check.
        if (!int.TryParse(YoungWineVintageThresholdBox.Text, out var threshold))
        {
            MessageBox.Show("Zadejte platnou hranici pro mladá vína (ročník).", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        int? collectionMinSampleCount = null;
        // An empty or whitespace-only box means no minimum, so collectionMinSampleCount stays
        // null.
        if (!string.IsNullOrWhiteSpace(CollectionMinSampleCountBox.Text))
        {
            // Zero and negatives are rejected: "0" brings up the warning, and "3" is stored as 3.
            if (!int.TryParse(CollectionMinSampleCountBox.Text, out var n) || n <= 0)
            {
                MessageBox.Show("Min. počet vzorků pro kolekci musí být kladné číslo (nebo nechte pole prázdné).", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            collectionMinSampleCount = n;
        }

        // Unlike the collection field, this field cannot be left empty. It must parse as an
        // integer of at least 1.
        if (!int.TryParse(VarietyWinnerMinSampleCountBox.Text, out var varietyMinSampleCount) || varietyMinSampleCount < 1)
        {
            MessageBox.Show("Min. počet vzorků pro Vítěze odrůd musí být alespoň 1.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Result.Name = NameBox.Text.Trim();
        Result.Date = DateBox.SelectedDate.Value;
        // Always reset to 0, whatever the edited year held.
        Result.PointsMin = 0;
        Result.PointsMax = Points20RadioButton.IsChecked == true ? 20 : 100;
        Result.YoungWineVintageThreshold = threshold;
        Result.CollectionMinSampleCount = collectionMinSampleCount;
        Result.VarietyWinnerMinSampleCount = varietyMinSampleCount;
        Result.IgnoreVintageForVarietyWinner = IgnoreVintageForVarietyWinnerBox.IsChecked == true;
        DialogResult = true;
    }
}
