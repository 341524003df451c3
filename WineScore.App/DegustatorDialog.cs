/*
 * Lets the user create or edit a taster in a modal window, and callers should read Result only
 * after ShowDialog returns true. The constructor loads Result into the controls and builds a
 * searchable municipality combo over a copied list. OnNewMunicipality opens a nested dialog,
 * awaits the save callback, then adds and selects the new municipality. OnOk checks the name, the
 * municipality and possible duplicates in that order, and writes back to Result only when all of
 * them pass.
 */
using System.Windows;
using System.Windows.Controls;
using WineScore.App.Views;
using WineScore.Data.Entities;

namespace WineScore.App;

public partial class DegustatorDialog : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Persists a municipality created from this dialog. It is awaited before the combo learns
    /// about the new item.
    /// </summary>
    readonly Func<Municipality, Task> _saveNewMunicipality;
    readonly SearchableCombo<Municipality> _municipalitySearch;
    /// <summary>
    /// Used only by the duplicate check in OnOk.
    /// </summary>
    readonly IEnumerable<Degustator> _existingDegustators;

    /// <summary>
    /// Either the caller's entity, edited in place, or a new one seeded from initialName and
    /// initialMunicipality.
    /// </summary>
    public Degustator Result { get; }

    public DegustatorDialog(Degustator? existing, IEnumerable<Municipality> municipalities, IEnumerable<Degustator> existingDegustators, Func<Municipality, Task> saveNewMunicipality, string? initialName = null, Municipality? initialMunicipality = null)
    {
        InitializeComponent();
        _saveNewMunicipality = saveNewMunicipality;
        _existingDegustators = existingDegustators;
        // When editing, the passed entity itself is mutated once OK passes every check.
        Result = existing ?? new Degustator { Name = initialName ?? string.Empty, MunicipalityId = initialMunicipality?.Id };
        Title = existing == null ? "Nový hodnotitel" : "Upravit hodnotitele";

        // The filter drops spaces on both sides and ignores case, so typing "60 2" matches a
        // municipality whose name plus postal code is "Brno 602 00", because that squashes to
        // "Brno60200".
        _municipalitySearch = new SearchableCombo<Municipality>(
            MunicipalitySearchBox, MunicipalityPopup, MunicipalityResultsList,
            municipalities.ToList(),
            m => m.Name,
            (m, text) => (m.Name + " " + m.PostalCode).Replace(" ", "").Contains(text.Replace(" ", ""), StringComparison.OrdinalIgnoreCase),
            MunicipalityDropdownToggle);
        // FirstOrDefault yields null when MunicipalityId is null or names a municipality missing
        // from the list.
        _municipalitySearch.SetSelected(municipalities.FirstOrDefault(m => m.Id == Result.MunicipalityId));

        PreferenceCombo.ItemsSource = TasterPreferenceOption.All;
        PreferenceCombo.SelectedValue = Result.Preference;
        // The items are ints, so SelectedItem is read back as an int in OnOk.
        ExperienceLevelCombo.ItemsSource = Enumerable.Range(1, 5);
        // Values outside 1 to 5, such as 0 on a new entity, are shown as 3.
        ExperienceLevelCombo.SelectedItem = Result.ExperienceLevel >= 1 && Result.ExperienceLevel <= 5 ? Result.ExperienceLevel : 3;
        NameBox.Text = Result.Name;
        Loaded += (_, _) => NameBox.Focus();
    }

    async void OnNewMunicipality(object sender, RoutedEventArgs e)
    {
        var dialog = new MunicipalityDialog(null) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The list and selection change only after the save completes. If the callback throws,
        // neither runs.
        await _saveNewMunicipality(dialog.Result);
        _municipalitySearch.AddItem(dialog.Result);
        _municipalitySearch.SetSelected(dialog.Result);
    }

    void OnOk(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            MessageBox.Show("Vyplňte jméno.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_municipalitySearch.Selected == null)
        {
            MessageBox.Show("Vyberte obec.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            _municipalitySearch.Focus();
            return;
        }

        // The entity's own Id is skipped so editing a taster without renaming does not flag
        // itself; names compare case-insensitively, within the same municipality only. The check
        // runs before Result is written, so answering No leaves an edited taster unchanged.
        var duplicate = _existingDegustators.FirstOrDefault(d =>
            d.Id != Result.Id
            && string.Equals(d.Name, NameBox.Text.Trim(), StringComparison.OrdinalIgnoreCase)
            && d.MunicipalityId == _municipalitySearch.Selected?.Id);
        if (duplicate is not null)
        {
            var municipalityName = _municipalitySearch.Selected?.Name ?? "?";
            var confirm = MessageBox.Show(
                $"Hodnotitel „{duplicate.Name}“ z obce {municipalityName} už v číselníku existuje. Opravdu chcete založit dalšího se stejným jménem a obcí, nebo se vraťte a jméno upravte (např. doplňte rozlišující údaj)?",
                "WineScore", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                NameBox.Focus();
                NameBox.SelectAll();
                return;
            }
        }

        Result.Name = NameBox.Text.Trim();
        Result.MunicipalityId = _municipalitySearch.Selected?.Id;
        // Cleared so a previously loaded navigation value cannot disagree with the new
        // MunicipalityId.
        Result.Municipality = null;
        // Falls back to None when nothing is selected.
        Result.Preference = PreferenceCombo.SelectedValue is TasterPreference p ? p : TasterPreference.None;
        // Falls back to 3 when no level is selected.
        Result.ExperienceLevel = ExperienceLevelCombo.SelectedItem is int x ? x : 3;

        DialogResult = true;
    }
}
