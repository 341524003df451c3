/*
 * Edits application settings as a modal dialog. The constructor copies each flag from the settings
 * service's Current object into a check box and selects the matching table-style option. OnSave
 * copies every control back onto that same object, calls Save on the service and sets DialogResult
 * to true. Each setting maps one-to-one to a control in both directions, so a new setting must be
 * added in both places.
 */
using System.Linq;
using System.Windows;
using Wpf.Ui.Controls;
using WineScore.App.Services;

namespace WineScore.App;

public partial class SettingsDialog : FluentWindow
{
    private readonly AppSettingsService _settingsService;

    public SettingsDialog(AppSettingsService settingsService)
    {
        InitializeComponent();
        _settingsService = settingsService;
        // Reads the live settings object. OnSave later mutates this same instance rather than a
        // copy.
        var s = settingsService.Current;
        OfferLabelPrintBox.IsChecked = s.OfferLabelPrintOnSampleEntry;
        EnterAdvancesToNextSampleBox.IsChecked = s.EnterAdvancesToNextSample;
        NewDegustatorAutoRegistersBox.IsChecked = s.NewDegustatorAutoRegisters;
        SplitSampleNumberBox.IsChecked = s.SplitSampleNumberAndAbbreviation;
        ScoreOverviewExportWithoutPointsBox.IsChecked = s.ScoreOverviewExportWithoutPoints;
        TruncateLongNamesBox.IsChecked = s.TruncateLongNamesInPdfExports;
        PdfTableStyleCombo.ItemsSource = PdfTableStyleOptions;
        // If the stored style matches none of the options, the first entry is shown, so the combo
        // always starts with a selection.
        PdfTableStyleCombo.SelectedItem =
            PdfTableStyleOptions.FirstOrDefault(o => o.Value == s.PdfTableStyle) ?? PdfTableStyleOptions[0];

        ScoringSheetShowPredicateBox.IsChecked = s.ScoringSheetShowPredicate;
        ScoringSheetShowNoteBox.IsChecked = s.ScoringSheetShowNote;
        TastingListSummaryShowPredicateBox.IsChecked = s.TastingListSummaryShowPredicate;
        TastingListSummaryShowSugarBox.IsChecked = s.TastingListSummaryShowSugar;
        TastingListSummaryShowNoteBox.IsChecked = s.TastingListSummaryShowNote;
        RankedByVarietyShowPredicateBox.IsChecked = s.RankedByVarietyShowPredicate;
        RankedByVarietyShowSugarBox.IsChecked = s.RankedByVarietyShowSugar;
        RankedByVarietyShowNoteBox.IsChecked = s.RankedByVarietyShowNote;
        RankedByMunicipalityShowSugarBox.IsChecked = s.RankedByMunicipalityShowSugar;
        RankedByMunicipalityShowNoteBox.IsChecked = s.RankedByMunicipalityShowNote;
        ExhibitorCatalogShowPredicateBox.IsChecked = s.ExhibitorCatalogShowPredicate;
        ExhibitorCatalogShowSugarBox.IsChecked = s.ExhibitorCatalogShowSugar;
        ExhibitorCatalogShowNoteBox.IsChecked = s.ExhibitorCatalogShowNote;
        VarietyWinnersShowPredicateBox.IsChecked = s.VarietyWinnersShowPredicate;
        VarietyWinnersShowNoteBox.IsChecked = s.VarietyWinnersShowNote;
        CompleteSampleOverviewShowPredicateBox.IsChecked = s.CompleteSampleOverviewShowPredicate;
        CompleteSampleOverviewShowSugarBox.IsChecked = s.CompleteSampleOverviewShowSugar;
        CompleteSampleOverviewShowNoteBox.IsChecked = s.CompleteSampleOverviewShowNote;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Values are written onto Current before Save runs, so other code reading Current sees the
        // new values even if Save does not persist them.
        var s = _settingsService.Current;
        // IsChecked is a nullable bool. Comparing with true turns an unchecked or indeterminate
        // box into false.
        s.OfferLabelPrintOnSampleEntry = OfferLabelPrintBox.IsChecked == true;
        s.EnterAdvancesToNextSample = EnterAdvancesToNextSampleBox.IsChecked == true;
        s.NewDegustatorAutoRegisters = NewDegustatorAutoRegistersBox.IsChecked == true;
        s.SplitSampleNumberAndAbbreviation = SplitSampleNumberBox.IsChecked == true;
        s.ScoreOverviewExportWithoutPoints = ScoreOverviewExportWithoutPointsBox.IsChecked == true;
        s.TruncateLongNamesInPdfExports = TruncateLongNamesBox.IsChecked == true;
        // The combo's items are PdfTableStyleOption records, so the selected item is cast back to
        // read the enum value.
        s.PdfTableStyle = ((PdfTableStyleOption)PdfTableStyleCombo.SelectedItem).Value;

        s.ScoringSheetShowPredicate = ScoringSheetShowPredicateBox.IsChecked == true;
        s.ScoringSheetShowNote = ScoringSheetShowNoteBox.IsChecked == true;
        s.TastingListSummaryShowPredicate = TastingListSummaryShowPredicateBox.IsChecked == true;
        s.TastingListSummaryShowSugar = TastingListSummaryShowSugarBox.IsChecked == true;
        s.TastingListSummaryShowNote = TastingListSummaryShowNoteBox.IsChecked == true;
        s.RankedByVarietyShowPredicate = RankedByVarietyShowPredicateBox.IsChecked == true;
        s.RankedByVarietyShowSugar = RankedByVarietyShowSugarBox.IsChecked == true;
        s.RankedByVarietyShowNote = RankedByVarietyShowNoteBox.IsChecked == true;
        s.RankedByMunicipalityShowSugar = RankedByMunicipalityShowSugarBox.IsChecked == true;
        s.RankedByMunicipalityShowNote = RankedByMunicipalityShowNoteBox.IsChecked == true;
        s.ExhibitorCatalogShowPredicate = ExhibitorCatalogShowPredicateBox.IsChecked == true;
        s.ExhibitorCatalogShowSugar = ExhibitorCatalogShowSugarBox.IsChecked == true;
        s.ExhibitorCatalogShowNote = ExhibitorCatalogShowNoteBox.IsChecked == true;
        s.VarietyWinnersShowPredicate = VarietyWinnersShowPredicateBox.IsChecked == true;
        s.VarietyWinnersShowNote = VarietyWinnersShowNoteBox.IsChecked == true;
        s.CompleteSampleOverviewShowPredicate = CompleteSampleOverviewShowPredicateBox.IsChecked == true;
        s.CompleteSampleOverviewShowSugar = CompleteSampleOverviewShowSugarBox.IsChecked == true;
        s.CompleteSampleOverviewShowNote = CompleteSampleOverviewShowNoteBox.IsChecked == true;

        _settingsService.Save();
        // Setting DialogResult closes a window opened with ShowDialog, and that call then returns
        // true.
        DialogResult = true;
    }

    /// <summary>
    /// The display labels are paired with PdfTableStyle values. Array order sets the combo order
    /// and the fallback entry at index 0.
    /// </summary>
    private static readonly PdfTableStyleOption[] PdfTableStyleOptions =
    {
        new("Mřížka", PdfTableStyle.Grid),
        new("Pouze horizontální čáry", PdfTableStyle.Horizontal),
        new("Pouze vertikální čáry", PdfTableStyle.Vertical),
        new("Pruhovaně", PdfTableStyle.Striped),
    };

    /// <summary>
    /// The positional record supplies Label and Value as read-only properties.
    /// </summary>
    private sealed record PdfTableStyleOption(string Label, PdfTableStyle Value);
}
