/*
 * Edits a new or existing winemaker in a form. Fields are loaded from Result, a searchable picker
 * filters municipalities by name and postal code, and a new municipality can be created and saved
 * through the caller's callback. On OK, the name and municipality are required, and a possible
 * duplicate with the same name, municipality and address must be confirmed. Only then are the
 * trimmed values written into Result, which is the passed-in object when editing.
 */
using System.Windows;
using Wpf.Ui.Controls;
using WineScore.App.Views;
using WineScore.Data.Entities;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace WineScore.App;

public partial class WinemakerDialog : FluentWindow
{
    public Winemaker Result { get; }
    private readonly Func<Municipality, Task> _saveNewMunicipality;
    private readonly SearchableCombo<Municipality> _municipalitySearch;
    private readonly IEnumerable<Winemaker> _existingWinemakers;

    public WinemakerDialog(Winemaker? existing, IEnumerable<Municipality> municipalities, IEnumerable<Winemaker> existingWinemakers, Func<Municipality, Task> saveNewMunicipality, string? initialName = null)
    {
        InitializeComponent();
        _saveNewMunicipality = saveNewMunicipality;
        _existingWinemakers = existingWinemakers;

        // When existing is given, Result is that same object and is changed in place on OK.
        // Otherwise it is a new winemaker prefilled with initialName, or with an empty name.
        Result = existing ?? new Winemaker { Name = initialName ?? string.Empty };
        Title = existing is null ? "Nový dodavatel" : "Upravit dodavatele";

        // The filter removes all spaces from both the typed text and the name joined to the postal
        // code, then runs a case-insensitive substring test. For example, typing "69201" matches a
        // postal code stored as "692 01", and so does typing "692 01".
        _municipalitySearch = new SearchableCombo<Municipality>(
            MunicipalitySearchBox, MunicipalityPopup, MunicipalityResultsList,
            municipalities.ToList(),
            m => m.Name,
            (m, text) => (m.Name + " " + m.PostalCode).Replace(" ", "").Contains(text.Replace(" ", ""), StringComparison.OrdinalIgnoreCase),
            MunicipalityDropdownToggle, 30);
        _municipalitySearch.SetSelected(municipalities.FirstOrDefault(m => m.Id == Result.MunicipalityId));

        NameBox.Text = Result.Name;
        AddressBox.Text = Result.Address ?? string.Empty;
        PhoneBox.Text = Result.Phone ?? string.Empty;
        EmailBox.Text = Result.Email ?? string.Empty;
        NoteBox.Text = Result.Note ?? string.Empty;

        // Focus is set once the window has loaded. The caret goes to the end of any prefilled
        // name.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.CaretIndex = NameBox.Text.Length;
        };
    }

    private async void OnNewMunicipality(object sender, RoutedEventArgs e)
    {
        var dialog = new MunicipalityDialog(null) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // Saves through the callback first, then adds the municipality to the picker and selects
        // it. If saving throws, the picker is left unchanged.
        await _saveNewMunicipality(dialog.Result);
        _municipalitySearch.AddItem(dialog.Result);
        _municipalitySearch.SetSelected(dialog.Result);
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            MessageBox.Show("Vyplňte jméno.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (_municipalitySearch.Selected is null)
        {
            MessageBox.Show("Vyberte obec.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            _municipalitySearch.Focus();
            return;
        }
        // Runs on the trimmed entries before Result is written, so trimmed names match; a null and
        // a blank address count as equal, and the record itself is skipped by Id.
        var duplicate = _existingWinemakers.FirstOrDefault(w =>
            w.Id != Result.Id
            && string.Equals(w.Name, NameBox.Text.Trim(), StringComparison.OrdinalIgnoreCase)
            && w.MunicipalityId == _municipalitySearch.Selected?.Id
            && string.Equals(w.Address ?? "", AddressBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (duplicate is not null)
        {
            var municipalityName = _municipalitySearch.Selected?.Name ?? "?";
            var answer = MessageBox.Show(
                $"Dodavatel „{duplicate.Name}“ z obce {municipalityName} se stejnou adresou už v číselníku existuje. Opravdu chcete založit dalšího se stejným jménem, obcí a adresou, nebo se vraťte a údaje upravte?",
                "WineScore", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Anything but Yes returns to the form with the name selected, without closing; Result
            // is left as it was.
            if (answer != MessageBoxResult.Yes)
            {
                NameBox.Focus();
                NameBox.SelectAll();
                return;
            }
        }

        Result.Name = NameBox.Text.Trim();
        // Blank optional fields are stored as null, not as empty strings.
        Result.Address = string.IsNullOrWhiteSpace(AddressBox.Text) ? null : AddressBox.Text.Trim();
        Result.MunicipalityId = _municipalitySearch.Selected?.Id;
        // The Municipality reference is cleared, leaving MunicipalityId as the only link this form
        // sets.
        Result.Municipality = null;
        Result.Phone = string.IsNullOrWhiteSpace(PhoneBox.Text) ? null : PhoneBox.Text.Trim();
        Result.Email = string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text.Trim();
        Result.Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();

        DialogResult = true;
    }
}
