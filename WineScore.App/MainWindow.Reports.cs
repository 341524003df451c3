/*
 * Every report here starts from one snapshot taken by LoadReportData: the selected year, the
 * samples kept for this edition, and their score rows. Each handler returns silently when no year
 * is selected. The catalog and diploma reports then write a file straight away through
 * SaveReportFile. The other handlers hand ShowReportPreviewAsync two delegates: one builds the PDF
 * preview and the other exports to a path. Both delegates of a handler close over the same locals,
 * so the preview and the export see the same samples, rows and settings. Some handlers first await
 * extra committee data from the view model before the preview opens.
 */
using System.Windows;
using Microsoft.Win32;
using WineScore.App.Services;
using WineScore.App.ViewModels;
using WineScore.Data.Entities;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace WineScore.App;

/// <summary>
/// The Reports menu: each report is built from the selected year's data and the program settings.
/// The free edition reports on the first 100 samples only and marks the report.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Snapshot shared by the report handlers. Rows and ScoresBySampleId hold the same rows: the
    /// list serves exporters that walk every row, and the dictionary, keyed by Score.SampleId,
    /// serves lookups starting from a sample. Limited carries SampleLimiter's flag so each exporter
    /// can mark a cut report.
    /// </summary>
    private sealed record ReportData(
        ExhibitionYear Year,
        IReadOnlyList<Sample> Samples,
        IReadOnlyDictionary<int, ScoreOverviewRow> ScoresBySampleId,
        IReadOnlyList<ScoreOverviewRow> Rows,
        bool Limited)
    {
        /// <summary>
        /// As an expression-bodied property this is recomputed on every read. Samples with a null
        /// CommitteeId are left out, so a committee with no assigned samples has no key at all.
        /// Handlers read it once into a local so the preview and the export share one dictionary.
        /// </summary>
        public IReadOnlyDictionary<int, List<Sample>> SamplesByCommitteeId =>
            Samples.Where(s => s.CommitteeId != null).GroupBy(s => s.CommitteeId!.Value).ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>
    /// The samples in the order they were entered, cut by SampleLimiter in the free edition, and
    /// their score rows; null when no year is selected.
    /// </summary>
    private ReportData? LoadReportData()
    {
        // Every handler treats the null result as a plain return, with no message to the user.
        if (_viewModel.SelectedExhibitionYear is not { } year)
            return null;

        // SampleLimiter works on a copy of the view model's sample list, so it never changes the
        // bound collection; it returns the kept samples together with the flag saying whether
        // anything was cut.
        var (samples, limited) = SampleLimiter.Apply(_viewModel.Samples.ToList(), s => s.Id, _viewModel.IsPaidEdition);
        // A hash set makes the membership test in the next filter a constant-time lookup per row.
        var sampleIds = samples.Select(s => s.Id).ToHashSet();
        // Score rows are filtered to the kept samples, so a cut sample cannot reappear through its
        // score. If the kept ids are {3, 7}, a row whose Score.SampleId is 9 is dropped.
        var rows = _viewModel.ScoreOverview.Where(r => sampleIds.Contains(r.Score.SampleId)).ToList();
        // ToDictionary throws on a repeated key, so each kept sample must have at most one
        // overview row. A kept sample without a row is simply absent from the dictionary.
        return new ReportData(year, samples, rows.ToDictionary(r => r.Score.SampleId), rows, limited);
    }

    /// <summary>
    /// Writes a report that has no preview straight to a file the user picks.
    /// </summary>
    private void SaveReportFile(string fileNameBase, string extension, string filter, Action<string> export)
    {
        // The suggested name joins base and extension: for example, Katalog plus .xlsx gives
        // Katalog.xlsx. The filter limits the dialog to that file type.
        var dialog = new SaveFileDialog { FileName = fileNameBase + extension, Filter = filter };
        // The && short-circuits. The export runs only after the user confirms the dialog, and the
        // success message appears only when ExportGuard.TryRun returns true for the export call.
        if (dialog.ShowDialog(this) == true && ExportGuard.TryRun(this, () => export(dialog.FileName)))
            MessageBox.Show(this, "Export dokončen.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Both catalog menu items go through SaveCatalog and differ only in the sort mode passed on.
    /// </summary>
    private void OnReportCatalogByWinemaker(object sender, RoutedEventArgs e) => SaveCatalog(CatalogExporter.SortMode.ByWinemaker);

    private void OnReportCatalogByVariety(object sender, RoutedEventArgs e) => SaveCatalog(CatalogExporter.SortMode.ByVariety);

    /// <summary>
    /// The catalog has no preview; it is written directly to an Excel file built from the kept
    /// score rows.
    /// </summary>
    private void SaveCatalog(CatalogExporter.SortMode sortMode)
    {
        if (LoadReportData() is { } d)
            SaveReportFile("Katalog", ".xlsx", "Excel soubory (*.xlsx)|*.xlsx",
                path => CatalogExporter.Export(path, d.Rows, sortMode, _viewModel.SplitSampleNumberAndAbbreviation));
    }

    private void OnReportDiplomas(object sender, RoutedEventArgs e)
    {
        // Only rows with at least one award produce a diploma, and they are put in the order that
        // InReportOrder gives before export.
        if (LoadReportData() is { } d)
            SaveReportFile("Diplomy", ".pdf", "PDF soubory (*.pdf)|*.pdf",
                path => DiplomaExporter.Export(path, d.Rows.Where(r => r.SampleAwards.Count > 0).InReportOrder().ToList(), d.Year.Name));
    }

    /// <summary>
    /// This is async void because WPF event handlers must return void. Nothing awaits it, so an
    /// exception thrown after the await does not reach the code that raised the event.
    /// </summary>
    private async void OnReportExhibitorCatalog(object sender, RoutedEventArgs e)
    {
        if (LoadReportData() is not { } d)
            return;
        // The view model is copied into a local, so both delegates use this instance even if the
        // field changes before the preview invokes them.
        var vm = _viewModel;
        // The setting is stored as "without points", so it is inverted once here. The same value
        // then reaches both the preview and the export.
        var showPoints = !vm.ScoreOverviewExportWithoutPoints;
        // The builder is passed as a delegate, so the PDF is built only when
        // ShowReportPreviewAsync invokes it. The export delegate receives whatever path is chosen
        // there.
        await ShowReportPreviewAsync(
            () => ExhibitorCatalogExporter.BuildPdfDocument(d.Samples, d.ScoresBySampleId, d.Year.Name, vm.OrganizerName, d.Limited, vm.IsFreeEdition,
                showPoints, vm.ExhibitorCatalogShowPredicate, vm.ExhibitorCatalogShowSugar, vm.ExhibitorCatalogShowNote, vm.TruncateLongNamesInPdfExports, vm.PdfTableStyle),
            "Katalog vystavovatelů", "Katalog_vystavovatelu",
            path => ExhibitorCatalogExporter.Export(path, d.Samples, d.ScoresBySampleId, d.Limited, showPoints, vm.SplitSampleNumberAndAbbreviation));
    }

    /// <summary>
    /// This follows the exhibitor catalog pattern, but there is no points switch, so neither the
    /// preview nor the export gets a showPoints value.
    /// </summary>
    private async void OnReportCompleteSampleOverview(object sender, RoutedEventArgs e)
    {
        if (LoadReportData() is not { } d)
            return;
        var vm = _viewModel;
        await ShowReportPreviewAsync(
            () => CompleteSampleOverviewExporter.BuildPdfDocument(d.Samples, d.ScoresBySampleId, d.Year.Name, vm.OrganizerName, d.Limited, vm.IsFreeEdition,
                vm.CompleteSampleOverviewShowPredicate, vm.CompleteSampleOverviewShowSugar, vm.CompleteSampleOverviewShowNote, vm.TruncateLongNamesInPdfExports, vm.PdfTableStyle),
            "Kompletní přehled vzorků", "Kompletni_prehled_vzorku",
            path => CompleteSampleOverviewExporter.Export(path, d.Samples, d.ScoresBySampleId, d.Limited, vm.SplitSampleNumberAndAbbreviation));
    }

    private async void OnReportRankedByVariety(object sender, RoutedEventArgs e)
    {
        if (LoadReportData() is not { } d)
            return;
        var vm = _viewModel;
        var showPoints = !vm.ScoreOverviewExportWithoutPoints;
        await ShowReportPreviewAsync(
            () => RankedSampleListExporter.BuildByVarietyPdfDocument(d.Samples, d.ScoresBySampleId, d.Year.Name, vm.OrganizerName, d.Limited, vm.IsFreeEdition,
                showPoints, vm.RankedByVarietyShowPredicate, vm.RankedByVarietyShowSugar, vm.RankedByVarietyShowNote, vm.TruncateLongNamesInPdfExports, vm.PdfTableStyle),
            "Řazení vzorků dle odrůd", "Razeni_dle_odrud",
            path => RankedSampleListExporter.ExportByVariety(path, d.Samples, d.ScoresBySampleId, d.Limited, showPoints, vm.SplitSampleNumberAndAbbreviation));
    }

    /// <summary>
    /// Unlike the by-variety list, this report takes no predicate setting for the preview.
    /// </summary>
    private async void OnReportRankedByMunicipality(object sender, RoutedEventArgs e)
    {
        if (LoadReportData() is not { } d)
            return;
        var vm = _viewModel;
        var showPoints = !vm.ScoreOverviewExportWithoutPoints;
        await ShowReportPreviewAsync(
            () => RankedSampleListExporter.BuildByMunicipalityPdfDocument(d.Samples, d.ScoresBySampleId, d.Year.Name, vm.OrganizerName, d.Limited, vm.IsFreeEdition,
                showPoints, vm.RankedByMunicipalityShowSugar, vm.RankedByMunicipalityShowNote, vm.TruncateLongNamesInPdfExports, vm.PdfTableStyle),
            "Řazení vzorků dle obcí", "Razeni_dle_obci",
            path => RankedSampleListExporter.ExportByMunicipality(path, d.Samples, d.ScoresBySampleId, d.Limited, showPoints, vm.SplitSampleNumberAndAbbreviation));
    }

    private async void OnReportVarietyWinners(object sender, RoutedEventArgs e)
    {
        if (LoadReportData() is not { } d)
            return;
        var vm = _viewModel;
        // The year's variety-winner rules go to both the preview and the export, so both pick
        // winners the same way: the young-wine vintage threshold, the minimum sample count and
        // whether vintage is ignored.
        var y = d.Year;
        await ShowReportPreviewAsync(
            () => VarietyWinnersExporter.BuildPdfDocument(d.Rows, y.Name, y.YoungWineVintageThreshold, y.VarietyWinnerMinSampleCount, y.IgnoreVintageForVarietyWinner,
                vm.OrganizerName, d.Limited, vm.IsFreeEdition, vm.VarietyWinnersShowPredicate, vm.VarietyWinnersShowNote, vm.TruncateLongNamesInPdfExports, vm.PdfTableStyle),
            "Vítězové odrůd", "Vitezove_odrud",
            path => VarietyWinnersExporter.Export(path, d.Rows, y.YoungWineVintageThreshold, y.VarietyWinnerMinSampleCount, y.IgnoreVintageForVarietyWinner,
                d.Limited, vm.SplitSampleNumberAndAbbreviation));
    }

    private async void OnReportCollectionAverage(object sender, RoutedEventArgs e)
    {
        if (LoadReportData() is not { } d)
            return;
        // The collection is the average of this many best samples, so the year has to set it.
        if (d.Year.CollectionMinSampleCount is not { } bestSampleCount)
        {
            MessageBox.Show(this, "Nejdřív u výstavy nastavte min. počet vzorků pro kolekci.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // bestSampleCount is the non-null value matched from the year above, captured by both
        // delegates.
        var vm = _viewModel;
        await ShowReportPreviewAsync(
            () => CollectionAverageExporter.BuildPdfDocument(d.Rows, d.Year.Name, bestSampleCount, vm.OrganizerName, d.Limited, vm.IsFreeEdition),
            "Kolekce – bodový průměr", "Kolekce",
            path => CollectionAverageExporter.Export(path, d.Rows, bestSampleCount, d.Limited));
    }

    private async void OnReportRecapitulation(object sender, RoutedEventArgs e)
    {
        if (LoadReportData() is not { } d)
            return;
        var vm = _viewModel;
        // Rows.Count is checked first so Average never runs on an empty sequence; with no rows
        // both exporters receive null. For example, rows with 85.5 and 90.0 points give 87.75.
        decimal? averagePoints = d.Rows.Count == 0 ? null : d.Rows.Average(r => r.Points);
        await ShowReportPreviewAsync(
            () => RecapitulationExporter.BuildPdfDocument(d.Samples, averagePoints, d.Year.YoungWineVintageThreshold, d.Year.Name, vm.OrganizerName, d.Limited, vm.IsFreeEdition),
            "Rekapitulace", "Rekapitulace",
            path => RecapitulationExporter.Export(path, d.Samples, averagePoints, d.Year.YoungWineVintageThreshold, d.Limited));
    }

    private async void OnReportScoringSheets(object sender, RoutedEventArgs e)
    {
        if (LoadReportData() is not { } d)
            return;
        var vm = _viewModel;
        // Committees are copied to a list once, so the preview and the export work on the same
        // set.
        var committees = vm.Committees.ToList();
        var samplesByCommitteeId = d.SamplesByCommitteeId;
        await ShowReportPreviewAsync(
            () => ScoringSheetExporter.BuildPdfDocument(committees, samplesByCommitteeId, d.Year.Name, d.Year.YoungWineVintageThreshold, d.Year.PointsMax,
                vm.OrganizerName, d.Limited, vm.IsFreeEdition, vm.ScoringSheetShowPredicate, vm.ScoringSheetShowNote, vm.TruncateLongNamesInPdfExports, vm.PdfTableStyle),
            "Bodovací listiny", "Bodovaci_listiny",
            path => ScoringSheetExporter.Export(path, committees, samplesByCommitteeId, d.Year.YoungWineVintageThreshold, d.Year.PointsMax,
                d.Limited, vm.SplitSampleNumberAndAbbreviation));
    }

    /// <summary>
    /// Both summary menu items share ShowTastingListSummaryAsync. The flag only changes the PDF
    /// preview; the spreadsheet export call does not take it.
    /// </summary>
    private async void OnReportTastingListSummary(object sender, RoutedEventArgs e) => await ShowTastingListSummaryAsync(includeTasterColumns: true);

    private async void OnReportSimplifiedTastingListSummary(object sender, RoutedEventArgs e) => await ShowTastingListSummaryAsync(includeTasterColumns: false);

    private async Task ShowTastingListSummaryAsync(bool includeTasterColumns)
    {
        if (LoadReportData() is not { } d)
            return;
        var vm = _viewModel;
        var committees = vm.Committees.ToList();
        var samplesByCommitteeId = d.SamplesByCommitteeId;
        // Tasters are loaded and grouped by committee before the preview opens; a committee
        // without tasters gets no key.
        var tastersByCommitteeId = (await vm.LoadAllCommitteeTastersAsync()).GroupBy(k => k.CommitteeId).ToDictionary(g => g.Key, g => g.ToList());
        await ShowReportPreviewAsync(
            () => TastingListSummaryExporter.BuildPdfDocument(committees, samplesByCommitteeId, tastersByCommitteeId, d.Year.Name, d.Year.YoungWineVintageThreshold,
                vm.OrganizerName, d.Limited, vm.IsFreeEdition, vm.TastingListSummaryShowPredicate, vm.TastingListSummaryShowSugar, vm.TastingListSummaryShowNote,
                vm.TruncateLongNamesInPdfExports, vm.PdfTableStyle, includeTasterColumns),
            "Souhrnná degustační listina", "Souhrnna_degustacni_listina",
            path => TastingListSummaryExporter.Export(path, committees, samplesByCommitteeId, tastersByCommitteeId, d.Year.YoungWineVintageThreshold,
                d.Limited, vm.SplitSampleNumberAndAbbreviation));
    }

    private async void OnReportRegisteredDegustators(object sender, RoutedEventArgs e)
    {
        if (LoadReportData() is not { } d)
            return;
        var vm = _viewModel;
        // Only degustators registered for the current exhibition are listed, in registration
        // order. This report uses the selected year only for its name and passes no Limited flag.
        var degustators = vm.Degustators.Where(x => x.IsRegisteredInCurrentExhibition).OrderBy(x => x.RegistrationOrder).ToList();
        await ShowReportPreviewAsync(
            () => RegisteredDegustatorsExporter.BuildPdfDocument(degustators, d.Year.Name, vm.OrganizerName, vm.IsFreeEdition),
            "Příchozí hodnotitelé", "Prichozi_hodnotitele",
            path => RegisteredDegustatorsExporter.Export(path, degustators));
    }

    private async void OnReportChairs(object sender, RoutedEventArgs e)
    {
        if (LoadReportData() is not { } d)
            return;
        var vm = _viewModel;
        // Committee ids per table colour are held as hash sets for the label lookup below.
        var whiteIds = vm.GetCommitteesByColor(TableColorCategory.White).Select(c => c.Id).ToHashSet();
        var redIds = vm.GetCommitteesByColor(TableColorCategory.Red).Select(c => c.Id).ToHashSet();
        // Only chairperson assignments become rows. The label check tests white first, so a
        // committee in both sets is shown as white, and one in neither gets an empty label. A
        // degustator without a municipality gets an empty municipality text.
        var rows = (await vm.LoadAllCommitteeTastersAsync())
            .Where(k => k.Role == CommitteeRole.Chairperson)
            .Select(k => new ChairAssignmentExporter.Row(
                k.Degustator.Name,
                k.Degustator.Municipality?.Name ?? string.Empty,
                whiteIds.Contains(k.CommitteeId) ? "Bílý" : redIds.Contains(k.CommitteeId) ? "Červený" : string.Empty,
                k.Committee.CommitteeNumber))
            .ToList();
        await ShowReportPreviewAsync(
            () => ChairAssignmentExporter.BuildPdfDocument(rows, d.Year.Name, vm.OrganizerName, vm.IsFreeEdition),
            "Předsedové stolů", "Predsedove_stolu",
            path => ChairAssignmentExporter.Export(path, rows));
    }

    private async void OnReportCommittees(object sender, RoutedEventArgs e)
    {
        if (LoadReportData() is not { } d)
            return;
        var vm = _viewModel;
        // The three loads run one after another, and all of them finish before the preview opens.
        var assignments = await vm.LoadAllCommitteeTastersAsync();
        var varietyNamesByCommittee = await vm.LoadCommitteeVarietyNamesAsync();
        var averageScoresByCommittee = await vm.LoadCommitteeAverageScoresAsync();
        await ShowReportPreviewAsync(
            () => CommitteeAssignmentExporter.BuildPdfDocument(assignments, varietyNamesByCommittee, averageScoresByCommittee, d.Year.Name, vm.OrganizerName, d.Limited, vm.IsFreeEdition),
            "Hodnotící komise u stolů", "Hodnotici_komise_u_stolu",
            path => CommitteeAssignmentExporter.Export(path, assignments, varietyNamesByCommittee, d.Limited));
    }
}
