/*
 * Creates a new wine sample for an exhibition year or edits an existing one in place, collecting
 * the winemaker, grape variety, vintage, sugar content, predicate and note. Winemaker and grape
 * variety are picked through two SearchableCombo lookups. New winemakers, varieties and predicates
 * are made in child dialogs and stored through callbacks the caller supplies, and each new item is
 * then selected in the form. TryAccept checks the fields in a fixed order and stops at the first
 * invalid one. Only when every check passes does it write into Result and close the dialog, with
 * ContinueWithSameWinemaker telling the caller which accept path was used.
 */
using System.Windows;
using System.Windows.Input;
using FluentWindow = Wpf.Ui.Controls.FluentWindow;
using WineScore.Data.Entities;

namespace WineScore.App;

public partial class SampleDialog : FluentWindow
{
    /// <summary>
    /// Id of the residual sugar with the lowest SortOrder, or 0 when none are given; it is applied
    /// only to samples that have no residual sugar yet.
    /// </summary>
    private readonly int _defaultResidualSugarId;
    /// <summary>
    /// A vintage at or above this counts as young wine; the same value is prefilled as the vintage
    /// of a new sample.
    /// </summary>
    private readonly int _youngWineVintageThreshold;
    private readonly IEnumerable<Municipality> _municipalities;
    private readonly IEnumerable<WineType> _wineTypes;
    private readonly Func<Municipality, Task> _saveNewMunicipality;
    private readonly Func<Winemaker, Task> _saveNewWinemaker;
    private readonly Func<GrapeVariety, Task> _saveNewGrapeVariety;
    private readonly Func<WinePredicate, Task> _saveNewWinePredicate;
    private readonly Action<Sample> _printLabel;
    /// <summary>
    /// True only for a new sample when the caller asked for it, so Enter while editing never
    /// requests a follow-up sample.
    /// </summary>
    private readonly bool _enterAdvancesToNextSample;
    private readonly SearchableCombo<Winemaker> _winemakerSearch;
    private readonly SearchableCombo<GrapeVariety> _grapeVarietySearch;
    /// <summary>
    /// One materialized list is shared by the winemaker search and WinemakerDialog, so a winemaker
    /// added here is visible to both.
    /// </summary>
    private readonly List<Winemaker> _winemakers;

    /// <summary>
    /// For an existing sample this is the caller's own object, but it is changed only in TryAccept,
    /// so cancelling leaves it untouched.
    /// </summary>
    public Sample Result { get; }
    public bool ContinueWithSameWinemaker { get; private set; }

    public SampleDialog(
        Sample? existing,
        IEnumerable<Winemaker> winemakers,
        IEnumerable<GrapeVariety> grapeVarieties,
        IEnumerable<WinePredicate> winePredicates,
        IEnumerable<ResidualSugar> residualSugars,
        IEnumerable<Note> notes,
        IEnumerable<Municipality> municipalities,
        IEnumerable<WineType> wineTypes,
        int exhibitionYearId,
        int youngWineVintageThreshold,
        Winemaker? preselectedWinemaker,
        bool enterAdvancesToNextSample,
        Func<Municipality, Task> saveNewMunicipality,
        Func<Winemaker, Task> saveNewWinemaker,
        Func<GrapeVariety, Task> saveNewGrapeVariety,
        Func<WinePredicate, Task> saveNewWinePredicate,
        Action<Sample> printLabel)
    {
        InitializeComponent();

        Result = existing ?? new Sample { ExhibitionYearId = exhibitionYearId };
        Title = existing == null ? "Nový vzorek" : "Upravit vzorek";
        OkAndNextButton.Visibility = existing == null ? Visibility.Visible : Visibility.Collapsed;
        PrintLabelButton.Visibility = existing == null ? Visibility.Collapsed : Visibility.Visible;
        // Enter and "OK and next" can chain samples only while creating one.
        _enterAdvancesToNextSample = existing == null && enterAdvancesToNextSample;
        // Example: sorts with SortOrder 2, 1 and 3 give the Id of the one with SortOrder 1.
        _defaultResidualSugarId = residualSugars.OrderBy(s => s.SortOrder).FirstOrDefault()?.Id ?? 0;
        _youngWineVintageThreshold = youngWineVintageThreshold;
        _municipalities = municipalities;
        _wineTypes = wineTypes;
        _saveNewMunicipality = saveNewMunicipality;
        _saveNewWinemaker = saveNewWinemaker;
        _saveNewGrapeVariety = saveNewGrapeVariety;
        _saveNewWinePredicate = saveNewWinePredicate;
        _printLabel = printLabel;

        _winemakers = winemakers.ToList();

        _winemakerSearch = new SearchableCombo<Winemaker>(
            WinemakerSearchBox, WinemakerPopup, WinemakerResultsList,
            _winemakers,
            w => w.Name,
            (w, text) => (w.Name + " " + w.Municipality?.Name).Contains(text, StringComparison.OrdinalIgnoreCase),
            WinemakerDropdownToggle, 30,
            text => CreateWinemakerAsync(text));
        // A preselected winemaker wins over the existing sample's winemaker; with neither, the
        // lookup falls back to id 0.
        _winemakerSearch.SetSelected(winemakers.FirstOrDefault(w => w.Id == (preselectedWinemaker?.Id ?? existing?.WinemakerId ?? 0)));

        _grapeVarietySearch = new SearchableCombo<GrapeVariety>(
            GrapeVarietySearchBox, GrapeVarietyPopup, GrapeVarietyResultsList,
            grapeVarieties.ToList(),
            v => v.Name,
            (v, text) => (v.Name + " " + v.Abbreviation).Contains(text, StringComparison.OrdinalIgnoreCase),
            GrapeVarietyDropdownToggle, 30);
        // For a new sample `existing?.GrapeVarietyId` is null, so no variety matches and nothing
        // is preselected.
        _grapeVarietySearch.SetSelected(grapeVarieties.FirstOrDefault(v => v.Id == existing?.GrapeVarietyId));

        WinePredicateCombo.ItemsSource = winePredicates;
        NoteQuickPickCombo.ItemsSource = notes;

        // The predicate named "-" is the default; if it is absent the value is 0, which TryAccept
        // rejects, so the user must choose one.
        var defaultPredicateId = winePredicates.FirstOrDefault(p => p.Name == "-")?.Id ?? 0;
        WinePredicateCombo.SelectedValue = existing?.WinePredicateId ?? defaultPredicateId;

        // A stored vintage of 0 or less counts as unset and is replaced by the young-wine
        // threshold.
        VintageBox.Text = (existing != null && existing.WineVintage > 0)
            ? existing.WineVintage.ToString()
            : youngWineVintageThreshold.ToString();
        SugarContentBox.Text = existing?.SugarContent?.ToString() ?? string.Empty;
        NoteBox.Text = existing?.Note ?? string.Empty;

        UpdateYoungWineIndicator();

        // With a preselected winemaker the cursor starts in the grape variety box, because the
        // winemaker is already filled in.
        Loaded += (_, _) => (preselectedWinemaker != null ? GrapeVarietySearchBox : WinemakerSearchBox).Focus();
    }

    private void OnVintageChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdateYoungWineIndicator();
    }

    private void UpdateYoungWineIndicator()
    {
        // Example: with a threshold of 2024, "2024" shows "Ano" and "2023" shows "Ne"; text that
        // is not a number clears the indicator.
        if (int.TryParse(VintageBox.Text, out var vintage))
            YoungWineIndicator.Text = $"Mladé víno: {(vintage >= _youngWineVintageThreshold ? "Ano" : "Ne")}";
        else
            YoungWineIndicator.Text = string.Empty;
    }

    private void OnNoteQuickPick(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (NoteQuickPickCombo.SelectedItem is Note note)
            NoteBox.Text = note.Text;
    }

    private async void OnNewWinemaker(object sender, RoutedEventArgs e)
    {
        await CreateWinemakerAsync();
    }

    private async Task CreateWinemakerAsync(string? initialName = null)
    {
        // Text typed in the winemaker search arrives as initialName, so a name that finds nothing
        // can become a new winemaker.
        var dialog = new WinemakerDialog(null, _municipalities, _winemakers, _saveNewMunicipality, initialName)
        {
            Owner = this,
        };
        // Cancelling the child dialog saves nothing and leaves the current selection as it was.
        if (dialog.ShowDialog() != true) return;

        // The new winemaker is added to the search and selected only after the save callback has
        // finished.
        await _saveNewWinemaker(dialog.Result);
        _winemakerSearch.AddItem(dialog.Result);
        _winemakerSearch.SetSelected(dialog.Result);
    }

    private async void OnNewGrapeVariety(object sender, RoutedEventArgs e)
    {
        var dialog = new GrapeVarietyDialog(null, _wineTypes) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        await _saveNewGrapeVariety(dialog.Result);
        _grapeVarietySearch.AddItem(dialog.Result);
        _grapeVarietySearch.SetSelected(dialog.Result);
    }

    private async void OnNewWinePredicate(object sender, RoutedEventArgs e)
    {
        var dialog = new InputDialog("Nový přívlastek", "Název:", string.Empty) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        var predicate = new WinePredicate { Name = dialog.InputText };
        await _saveNewWinePredicate(predicate);
        // Selection relies on the Id that the save callback leaves on the new predicate.
        WinePredicateCombo.SelectedValue = predicate.Id;
    }

    private void OnPrintLabel(object sender, RoutedEventArgs e)
    {
        // Prints Result as it currently stands; edits still unaccepted in the form are not part of
        // it.
        _printLabel(Result);
    }

    private void OnOk(object sender, RoutedEventArgs e) => TryAccept(continueWithSameWinemaker: false);
    private void OnOkAndNext(object sender, RoutedEventArgs e) => TryAccept(continueWithSameWinemaker: true);

    private void OnDialogKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        // Marking the key handled keeps Enter from also reaching the focused control.
        e.Handled = true;
        TryAccept(continueWithSameWinemaker: _enterAdvancesToNextSample);
    }

    /// <summary>
    /// Checks run winemaker, variety, vintage, sugar, then predicate; the first failure shows a
    /// warning, focuses its field and returns without writing anything.
    /// </summary>
    private void TryAccept(bool continueWithSameWinemaker)
    {
        if (_winemakerSearch.Selected == null)
        {
            MessageBox.Show("Vyberte dodavatele vzorku.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            WinemakerSearchBox.Focus();
            return;
        }

        if (_grapeVarietySearch.Selected == null)
        {
            MessageBox.Show("Vyberte odrůdu.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            GrapeVarietySearchBox.Focus();
            return;
        }

        if (!int.TryParse(VintageBox.Text, out var vintage) || vintage <= 0)
        {
            MessageBox.Show("Zadejte platný ročník vína.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            VintageBox.Focus();
            return;
        }

        // Sugar content is optional: a blank field stores null, while text that will not parse or
        // a negative value is rejected.
        decimal? sugar = null;
        if (!string.IsNullOrWhiteSpace(SugarContentBox.Text))
        {
            if (!decimal.TryParse(SugarContentBox.Text, out var s) || s < 0)
            {
                MessageBox.Show("Zadejte platnou cukernatost (°NM) nebo nechte pole prázdné.",
                    "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
                SugarContentBox.Focus();
                return;
            }
            sugar = s;
        }

        // SelectedValue must hold an int greater than 0; an empty selection or the 0 fallback
        // fails this check.
        if (WinePredicateCombo.SelectedValue is not int wpId || wpId <= 0)
        {
            MessageBox.Show("Vyberte přívlastek.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            WinePredicateCombo.Focus();
            return;
        }

        Result.WinemakerId = _winemakerSearch.Selected!.Id;
        // Navigation properties are cleared so the relations are described only by the id fields
        // set here.
        Result.Winemaker = null!;
        Result.GrapeVarietyId = _grapeVarietySearch.Selected!.Id;
        Result.GrapeVariety = null!;
        Result.WineVintage = vintage;
        Result.SugarContent = sugar;
        Result.WinePredicateId = wpId;
        Result.WinePredicate = null!;
        // An existing residual sugar is kept; only a missing one gets the default.
        if (Result.ResidualSugarId <= 0) Result.ResidualSugarId = _defaultResidualSugarId;
        // The note is trimmed, and blank text is stored as null.
        Result.Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
        // Set before DialogResult, which closes the dialog and returns control to the caller.
        ContinueWithSameWinemaker = continueWithSameWinemaker;
        DialogResult = true;
    }
}
