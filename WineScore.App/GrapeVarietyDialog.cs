/*
 * Lets the user create or edit a grape variety. The constructor fills the controls from Result.
 * OnOk requires a name and an integer wine-type selection, then writes the trimmed texts and the
 * type id back.
 */
using System.Windows;
using WineScore.Data.Entities;

namespace WineScore.App;

public partial class GrapeVarietyDialog : Wpf.Ui.Controls.FluentWindow
{
    public GrapeVariety Result { get; }

    public GrapeVarietyDialog(GrapeVariety? existing, IEnumerable<WineType> wineTypes)
    {
        InitializeComponent();
        Result = existing ?? new GrapeVariety();
        Title = existing == null ? "Nová odrůda" : "Upravit odrůdu";

        // Every wine type passed by the caller becomes a choice.
        WineTypeCombo.ItemsSource = wineTypes;
        AbbreviationBox.Text = Result.Abbreviation;
        NameBox.Text = Result.Name;
        WineTypeCombo.SelectedValue = Result.WineTypeId;
        Loaded += (_, _) => AbbreviationBox.Focus();
    }

    void OnOk(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            MessageBox.Show("Vyplňte název odrůdy.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The pattern fails when nothing is selected, because SelectedValue is then null, or when
        // the value is not an int.
        if (WineTypeCombo.SelectedValue is not int wineTypeId)
        {
            MessageBox.Show("Vyberte typ vína.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The abbreviation is not validated and may be stored as an empty string.
        Result.Abbreviation = AbbreviationBox.Text.Trim();
        Result.Name = NameBox.Text.Trim();
        Result.WineTypeId = wineTypeId;
        // Cleared so only WineTypeId carries the chosen type.
        Result.WineType = null;
        DialogResult = true;
    }
}
