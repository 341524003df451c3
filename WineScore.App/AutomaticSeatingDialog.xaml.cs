/*
 * Seats the registered tasters at committee tables in two stages, chairs first and then members,
 * inside one window. Each candidate row gets two predicates that report whether another white or
 * red chair may still be ticked, measured against the number of committees of that colour. Drawing
 * chairs pairs the ticked rows with a random order of that colour's committees. Confirming saves
 * them through the view model, then draws members from all unticked candidates via
 * MemberSeatingPlanner and switches to the members tab. Four drawn/confirmed flags drive button
 * states and the warning on close, and the print handlers send PDF and export delegates to the
 * owning MainWindow's preview.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using QuestPDF.Fluent;
using Wpf.Ui.Controls;
using WineScore.App.Services;
using WineScore.App.ViewModels;
using WineScore.Data.Entities;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace WineScore.App;

public partial class AutomaticSeatingDialog : FluentWindow
{
    /// <summary>
    /// Source of the committees and degustators and of the save and load calls, and also the
    /// window's DataContext.
    /// </summary>
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Read once in the constructor, and its Count is the exact number of white chairs a draw
    /// needs. Each draw shuffles a new list and leaves this list's order unchanged.
    /// </summary>
    private readonly List<Committee> _whiteCommittees;
    private readonly List<Committee> _redCommittees;
    /// <summary>
    /// One row per degustator registered in the current exhibition, ordered by name and filled only
    /// in the constructor. Chair ticks and drawn chair committees are both kept on these rows.
    /// </summary>
    private readonly ObservableCollection<ChairCandidateRow> _chairCandidates = [];
    /// <summary>
    /// Cleared and rebuilt on every member draw from the candidates with neither chair ticked.
    /// </summary>
    private readonly ObservableCollection<MemberCandidateRow> _memberCandidates = [];
    /// <summary>
    /// The filters read the text boxes and the checkbox, so these views must be refreshed by hand
    /// whenever one of those inputs changes.
    /// </summary>
    private readonly ListCollectionView _chairCandidatesView;
    private readonly ListCollectionView _memberCandidatesView;
    /// <summary>
    /// One generator is shared by the chair shuffle and the member planner.
    /// </summary>
    private readonly Random _random = new();
    /// <summary>
    /// A stage is drawn once its draw has run at least once. It is confirmed after its save, and
    /// confirmation is final: that stage's draw button and grid stay disabled from then on.
    /// </summary>
    private bool _chairsDrawn;
    private bool _chairsConfirmed;
    private bool _membersDrawn;
    private bool _membersConfirmed;

    public AutomaticSeatingDialog(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        // Both colour lists come from the view model's committees, so a colour with no committees
        // needs no chairs of that colour.
        _whiteCommittees = viewModel.GetCommitteesByColor(TableColorCategory.White);
        _redCommittees = viewModel.GetCommitteesByColor(TableColorCategory.Red);

        foreach (var degustator in viewModel.Degustators
            .Where(d => d.IsRegisteredInCurrentExhibition)
            .OrderBy(d => d.Name))
        {
            // The predicates count the ticks each time they are called. With 3 white committees
            // and 3 rows already ticked white, the first predicate returns false.
            var row = new ChairCandidateRow(
                degustator,
                () => _chairCandidates.Count(r => r.IsWhiteChair) < _whiteCommittees.Count,
                () => _chairCandidates.Count(r => r.IsRedChair) < _redCommittees.Count);
            // Each row reports its tick changes back here, where the progress texts and the "only
            // selected" view are kept in step.
            row.PropertyChanged += OnChairCandidateRowPropertyChanged;
            _chairCandidates.Add(row);
        }

        // The filters are set before the grids get their ItemsSource, so the first display is
        // already filtered.
        _chairCandidatesView = new ListCollectionView(_chairCandidates) { Filter = FilterChairCandidate };
        ChairCandidatesGrid.ItemsSource = _chairCandidatesView;
        _memberCandidatesView = new ListCollectionView(_memberCandidates) { Filter = FilterMemberCandidate };
        MemberCandidatesGrid.ItemsSource = _memberCandidatesView;

        // Nothing is drawn yet, so this leaves Draw as the highlighted step and Confirm disabled.
        UpdateChairControlsState();
        UpdateChairProgressText();
        UpdateMemberProgressText();
        // The preference check runs on Loaded, so its warning appears over a window that is
        // already visible.
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Only a draw that was made but not saved can be lost. A stage never drawn, or one already
        // confirmed, raises no question.
        var chairsPending = _chairsDrawn && !_chairsConfirmed;
        var membersPending = _membersDrawn && !_membersConfirmed;

        if (!chairsPending && !membersPending)
            return;

        // Picks the Czech wording for whichever of the two stages is still unsaved.
        var which = chairsPending && membersPending
            ? "předsedy ani členy"
            : chairsPending ? "předsedy" : "členy";

        var answer = System.Windows.MessageBox.Show(
            $"Nepotvrdili jste rozlosované {which} - zavřením o vylosované hodnotitele přijdete. Opravdu zavřít?",
            "WineScore",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes cancels the close and keeps the draws.
        if (answer != MessageBoxResult.Yes)
            e.Cancel = true;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Counts the candidates by preference, to check whether the preferences can fill the
        // chairs of each colour.
        var whiteChairSlotsWanted = _chairCandidates.Count(r => r.Degustator.Preference == TasterPreference.White);
        var redChairSlotsWanted = _chairCandidates.Count(r => r.Degustator.Preference == TasterPreference.Red);
        var neutralChairCandidates = _chairCandidates.Count(r => r.Degustator.Preference == TasterPreference.None);

        // Slots missing per colour are the committees minus the candidates who prefer that colour,
        // floored at zero. Example: 5 white committees and 3 white preferences give 2 missing,
        // while 4 red committees and 6 red preferences give 0.
        var whiteChairSlotsMissing = Math.Max(0, _whiteCommittees.Count - whiteChairSlotsWanted);
        var redChairSlotsMissing = Math.Max(0, _redCommittees.Count - redChairSlotsWanted);

        // Neutral candidates fill white gaps first and only the rest go to red. Continuing the
        // example, 1 neutral candidate covers 1 white slot, leaving whiteSlotsStillMissing at 1,
        // so the warning is shown.
        var usedAsWhiteFallback = Math.Min(neutralChairCandidates, whiteChairSlotsMissing);
        var usedAsRedFallback = Math.Min(neutralChairCandidates - usedAsWhiteFallback, redChairSlotsMissing);
        var whiteSlotsStillMissing = whiteChairSlotsMissing - usedAsWhiteFallback;
        var redSlotsStillMissing = redChairSlotsMissing - usedAsRedFallback;

        // This is only a warning, and the user can still tick candidates whose preference is the
        // other colour.
        if (whiteSlotsStillMissing > 0 || redSlotsStillMissing > 0)
        {
            System.Windows.MessageBox.Show(
                $"Podle preferencí chybí {whiteSlotsStillMissing} hodnotitelů s bílou preferencí " +
                $"a {redSlotsStillMissing} s červenou preferencí (nebo bez preference), aby vyšel počet na " +
                $"{_whiteCommittees.Count} bílých a {_redCommittees.Count} červených stolů. " +
                "Chybějící sloty jde doplnit i hodnotitelem s opačnou preferencí - checkbox se jen zeptá na potvrzení.",
                "WineScore",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// With "only selected" on, a row with neither chair ticked is hidden. Otherwise a blank query
    /// shows every row.
    /// </summary>
    private bool FilterChairCandidate(object obj)
    {
        if (obj is not ChairCandidateRow row)
            return false;

        if (ShowOnlySelectedCheckBox.IsChecked == true && !row.IsWhiteChair && !row.IsRedChair)
            return false;

        var query = ChairCandidateFilterBox.Text;
        if (string.IsNullOrWhiteSpace(query))
            return true;

        // Name and municipality are joined with a space and searched case-insensitively, so "brno"
        // matches a row whose municipality is "Brno". A null municipality leaves only the name to
        // match.
        return (row.Name + " " + row.Degustator.Municipality?.Name).Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private void OnChairCandidateFilterChanged(object sender, TextChangedEventArgs e)
    {
        RefreshChairCandidates();
    }

    private void OnShowOnlySelectedChanged(object sender, RoutedEventArgs e)
    {
        RefreshChairCandidates();
    }

    /// <summary>
    /// A ticked chair leaves its row in an edit transaction on the view, during which WPF refuses
    /// Refresh, so the grid's pending edit is committed first.
    /// </summary>
    private void RefreshChairCandidates()
    {
        ChairCandidatesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        _chairCandidatesView.Refresh();
    }

    /// <summary>
    /// Unlike the chair filter, this one has no "only selected" option and filters by text alone.
    /// </summary>
    private bool FilterMemberCandidate(object obj)
    {
        if (obj is not MemberCandidateRow row)
            return false;

        var query = MemberCandidateFilterBox.Text;
        if (string.IsNullOrWhiteSpace(query))
            return true;

        return (row.Name + " " + row.Degustator.Municipality?.Name).Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private void OnMemberCandidateFilterChanged(object sender, TextChangedEventArgs e)
    {
        _memberCandidatesView.Refresh();
    }

    private void OnChairCandidateRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the two chair ticks change any counts, so every other property change is ignored.
        var countsAffected = e.PropertyName == nameof(ChairCandidateRow.IsWhiteChair)
            || e.PropertyName == nameof(ChairCandidateRow.IsRedChair);

        if (!countsAffected)
            return;

        UpdateChairProgressText();

        // Unticking a chair while "only selected" is on has to hide the row at once, so the view
        // is refreshed, once the row's own change has run to its end.
        if (ShowOnlySelectedCheckBox.IsChecked == true)
            Dispatcher.BeginInvoke(new Action(RefreshChairCandidates));

        // Before a member draw, the member text counts the unticked candidates, so it has to
        // follow every tick. After a draw it shows the draw result and stays as it is.
        if (!_membersDrawn)
            UpdateMemberProgressText();
    }

    private void UpdateChairProgressText()
    {
        // A missing count of zero or below is shown as complete in the progress text.
        var whiteSelected = _chairCandidates.Count(r => r.IsWhiteChair);
        var redSelected = _chairCandidates.Count(r => r.IsRedChair);
        var whiteMissing = _whiteCommittees.Count - whiteSelected;
        var redMissing = _redCommittees.Count - redSelected;

        ChairProgressText.Inlines.Clear();
        AppendChairProgressPart("Bílí předsedové", whiteSelected, _whiteCommittees.Count, whiteMissing);
        // The separator uses the neutral brush, so only the parts that are complete turn green.
        ChairProgressText.Inlines.Add(new Run("   |   ") { Foreground = IncompleteBrush });
        AppendChairProgressPart("Červení předsedové", redSelected, _redCommittees.Count, redMissing);
    }

    private void AppendChairProgressPart(string label, int selected, int needed, int missing)
    {
        // Complete means no slot is left open, which shows the count in bold followed by a check
        // mark.
        var complete = missing <= 0;
        var brush = complete ? CompleteBrush : IncompleteBrush;

        ChairProgressText.Inlines.Add(new Run($"{label}: {selected}/{needed}")
        {
            Foreground = brush,
            FontWeight = complete ? FontWeights.Bold : FontWeights.Normal
        });
        ChairProgressText.Inlines.Add(new Run(complete ? " ✓" : $" (chybí {missing})")
        {
            Foreground = brush
        });
    }

    private void OnDrawChairs_Click(object sender, RoutedEventArgs e)
    {
        // With no committees at all there is nothing to seat, so the user is sent to allocate
        // samples to tables first.
        if (_whiteCommittees.Count + _redCommittees.Count == 0)
        {
            System.Windows.MessageBox.Show("Nejsou ještě rozdělené vzorky ke stolům - nejprve rozdělte vzorky v záložce Alokace ke stolům.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var whiteChairs = _chairCandidates.Where(r => r.IsWhiteChair).ToList();
        var redChairs = _chairCandidates.Where(r => r.IsRedChair).ToList();

        // The counts must match exactly, because AssignShuffled pairs the rows with the committees
        // one to one.
        if (whiteChairs.Count != _whiteCommittees.Count || redChairs.Count != _redCommittees.Count)
        {
            System.Windows.MessageBox.Show(
                $"Vyberte přesně {_whiteCommittees.Count} bílých předsedů (vybráno {whiteChairs.Count}) " +
                $"a {_redCommittees.Count} červených předsedů (vybráno {redChairs.Count}).",
                "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The white and red draws are independent, and drawing again replaces the committees on
        // the ticked rows.
        AssignShuffled(whiteChairs, _whiteCommittees, TableColorCategory.White);
        AssignShuffled(redChairs, _redCommittees, TableColorCategory.Red);
        _chairsDrawn = true;
        UpdateChairControlsState();
    }

    private void AssignShuffled(List<ChairCandidateRow> rows, List<Committee> committees, TableColorCategory color)
    {
        // Sorting by random keys gives a new shuffled list and leaves the committees list
        // unchanged. Rows are taken in name order: with committees A, B, C shuffled to C, A, B,
        // the first ticked row gets C.
        var shuffled = committees.OrderBy(_ => _random.Next()).ToList();
        for (var i = 0; i < rows.Count; i++)
        {
            rows[i].AssignedCommittee = shuffled[i];
            rows[i].AssignedTableColor = color;
        }
    }

    private async void OnConfirmChairs_Click(object sender, RoutedEventArgs e)
    {
        // Returns at once when nothing is drawn or when the chairs are already saved.
        if (!_chairsDrawn || _chairsConfirmed)
            return;

        // Committed while the grid is still enabled; confirming disables it and then refreshes it.
        ChairCandidatesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Only rows that received a committee in the draw are saved, as (degustator, committee)
        // pairs.
        var assignments = _chairCandidates
            .Where(r => r.AssignedCommittee != null)
            .Select(r => (r.Degustator, r.AssignedCommittee!))
            .ToList();

        // Disabled while the save runs, so a second click cannot pass the guard above before the
        // flag is set.
        ConfirmChairsButton.IsEnabled = false;
        // The view model returns the skipped entries, which are listed one per line in the warning
        // below.
        var skipped = await _viewModel.SaveChairAssignmentsAsync(assignments);

        // Once saved, the chair grid is locked, the grid shows only the ticked rows, members are
        // drawn from everyone else, and the second tab is selected.
        _chairsConfirmed = true;
        UpdateChairControlsState();
        ShowOnlySelectedCheckBox.IsChecked = true;
        DrawMembers();
        SeatingTabControl.SelectedIndex = 1;

        if (skipped.Count > 0)
        {
            System.Windows.MessageBox.Show(
                "Někteří hodnotitelé už byli u stolu přiřazeni jinak - uloženo jen jednou, podle prvního přiřazení:\n\n" +
                string.Join("\n", skipped),
                "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        System.Windows.MessageBox.Show(
            "Předsedové byli uloženi. Losování členů proběhlo automaticky - zkontrolujte výsledek na záložce Členové a potvrďte.",
            "WineScore", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Draw stays available until confirmation, Confirm only between a draw and its save, and Print
    /// from the first draw on.
    /// </summary>
    private void UpdateChairControlsState()
    {
        DrawChairsButton.Content = _chairsDrawn ? "Losovat znovu" : "Rozlosovat předsedy";
        DrawChairsButton.IsEnabled = !_chairsConfirmed;
        ConfirmChairsButton.IsEnabled = _chairsDrawn && !_chairsConfirmed;
        ChairCandidatesGrid.IsEnabled = !_chairsConfirmed;
        PrintChairsButton.IsEnabled = _chairsDrawn;

        SetPrimaryStep(DrawChairsButton, !_chairsDrawn && !_chairsConfirmed);
        SetPrimaryStep(ConfirmChairsButton, _chairsDrawn && !_chairsConfirmed);
    }

    private void SetPrimaryStep(System.Windows.Controls.Button button, bool isPrimary)
    {
        // A null style falls back to the default button look, so only the current step stays
        // highlighted.
        button.Style = isPrimary
            ? (System.Windows.Style)FindResource("PrimaryStepButtonStyle")
            : null;
    }

    /// <summary>
    /// The neutral brush is used for incomplete counts and separators, and the green brush for
    /// complete counts.
    /// </summary>
    private static readonly System.Windows.Media.Brush IncompleteBrush =
        new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
    private static readonly System.Windows.Media.Brush CompleteBrush =
        new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));

    private async void OnPrintChairs_Click(object sender, RoutedEventArgs e)
    {
        // The preview is shown by the owning MainWindow, so without that owner the button does
        // nothing.
        if (Owner is not MainWindow mainWindow)
            return;

        // The colour label comes from the chair tick, and the committee number from the drawn
        // committee.
        var rows = _chairCandidates
            .Where(r => r.AssignedCommittee != null)
            .Select(r => new ChairAssignmentExporter.Row(
                r.Name,
                r.Degustator.Municipality?.Name,
                r.IsWhiteChair ? "Bílý" : "Červený",
                r.AssignedCommittee!.CommitteeNumber))
            .ToList();

        // With nothing drawn there is nothing to print, so no preview opens.
        if (rows.Count == 0)
            return;

        // When no exhibition year is selected, the report gets an empty exhibition name.
        var exhibitionName = _viewModel.SelectedExhibitionYear?.Name ?? string.Empty;
        // Passes the PDF builder, the title, the base file name and the export delegate, and the
        // preview decides which of these to call.
        await mainWindow.ShowReportPreviewAsync(
            () => ChairAssignmentExporter.BuildPdfDocument(rows, exhibitionName, _viewModel.OrganizerName, _viewModel.IsFreeEdition, "PŘEDSEDOVÉ STOLŮ"),
            "Předsedové stolů",
            "Predsedove_stolu",
            path => ChairAssignmentExporter.Export(path, rows, "Předsedové stolů"));
    }

    private void OnDrawMembers_Click(object sender, RoutedEventArgs e)
    {
        if (_whiteCommittees.Count + _redCommittees.Count == 0)
        {
            System.Windows.MessageBox.Show("Nejsou ještě rozdělené vzorky ke stolům - nejprve rozdělte vzorky v záložce Alokace ke stolům.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DrawMembers();
    }

    /// <summary>
    /// Rebuilds the candidates from the current ticks, asks the planner for (degustator, committee)
    /// pairs and writes them onto the rows. It is also called straight from chair confirmation.
    /// </summary>
    private void DrawMembers()
    {
        _memberCandidates.Clear();
        foreach (var degustator in _chairCandidates
            .Where(r => !r.IsWhiteChair && !r.IsRedChair)
            .Select(r => r.Degustator))
        {
            _memberCandidates.Add(new MemberCandidateRow(degustator));
        }

        // The planner gets the same degustator objects that are stored in the rows, along with
        // both committee lists and the shared generator.
        var plan = MemberSeatingPlanner.Plan(
            _memberCandidates.Select(r => r.Degustator).ToList(),
            _whiteCommittees,
            _redCommittees,
            _random);

        // Every row starts unassigned, so a candidate the plan leaves out shows no committee.
        foreach (var memberRow in _memberCandidates)
            memberRow.AssignedCommittee = null;

        foreach (var (degustator, committee) in plan)
        {
            // Rows are matched by reference, so the plan must return the same degustator instances
            // it was given.
            var row = _memberCandidates.First(r => ReferenceEquals(r.Degustator, degustator));
            row.AssignedCommittee = committee;
            // The colour is white when the committee is in the white list, and red in every other
            // case.
            row.AssignedTableColor = _whiteCommittees.Contains(committee)
                ? TableColorCategory.White
                : TableColorCategory.Red;
        }

        _membersDrawn = true;
        UpdateMemberControlsState();
        UpdateMemberProgressText();
    }

    private async void OnConfirmMembers_Click(object sender, RoutedEventArgs e)
    {
        // Same guard as for the chairs: this needs a draw that is not yet saved.
        if (!_membersDrawn || _membersConfirmed)
            return;

        var assignments = _memberCandidates
            .Where(r => r.AssignedCommittee != null)
            .Select(r => (r.Degustator, r.AssignedCommittee!))
            .ToList();

        // Disabled before the await, so a second click cannot start another save while this one
        // runs.
        ConfirmMembersButton.IsEnabled = false;
        var skipped = await _viewModel.SaveMemberAssignmentsAsync(assignments);

        _membersConfirmed = true;
        UpdateMemberControlsState();

        if (skipped.Count > 0)
        {
            System.Windows.MessageBox.Show(
                "Někteří hodnotitelé už byli u stolu přiřazeni jinak - uloženo jen jednou, podle prvního přiřazení:\n\n" +
                string.Join("\n", skipped),
                "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        System.Windows.MessageBox.Show("Členové byli uloženi.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void UpdateMemberControlsState()
    {
        DrawMembersButton.Content = _membersDrawn ? "Losovat znovu" : "Rozlosovat členy";
        DrawMembersButton.IsEnabled = !_membersConfirmed;
        ConfirmMembersButton.IsEnabled = _membersDrawn && !_membersConfirmed;
        MemberCandidatesGrid.IsEnabled = !_membersConfirmed;
        PrintMembersButton.IsEnabled = _membersDrawn;
        PrintCommitteeReportButton.IsEnabled = _membersDrawn;

        SetPrimaryStep(DrawMembersButton, !_membersDrawn && !_membersConfirmed);
        SetPrimaryStep(ConfirmMembersButton, _membersDrawn && !_membersConfirmed);
    }

    private void UpdateMemberProgressText()
    {
        if (!_membersDrawn)
        {
            // Counts the unticked chair candidates, who are exactly the people DrawMembers would
            // take.
            var memberCandidateCount = _chairCandidates.Count(r => !r.IsWhiteChair && !r.IsRedChair);
            MemberProgressText.Text = $"K rozlosování: {memberCandidateCount} registrovaných (zatím nerozlosováno).";
            return;
        }

        var assigned = _memberCandidates.Count(r => r.AssignedCommittee != null);
        // Example: 10 of 12 candidates placed across 4 tables gives "Rozlosováno: 10/12 členů mezi
        // 4 stolů."
        MemberProgressText.Text = $"Rozlosováno: {assigned}/{_memberCandidates.Count} členů mezi {_whiteCommittees.Count + _redCommittees.Count} stolů.";
    }

    private async void OnPrintMembers_Click(object sender, RoutedEventArgs e)
    {
        if (Owner is not MainWindow mainWindow)
            return;

        // For members, the colour column shows the taster's preference label instead of a table
        // colour.
        var rows = _memberCandidates
            .Where(r => r.AssignedCommittee != null)
            .Select(r => new ChairAssignmentExporter.Row(
                r.Name,
                r.Degustator.Municipality?.Name,
                r.PreferenceLabel,
                r.AssignedCommittee!.CommitteeNumber))
            .ToList();

        if (rows.Count == 0)
            return;

        var exhibitionName = _viewModel.SelectedExhibitionYear?.Name ?? string.Empty;
        await mainWindow.ShowReportPreviewAsync(
            () => ChairAssignmentExporter.BuildPdfDocument(rows, exhibitionName, _viewModel.OrganizerName, _viewModel.IsFreeEdition, "ČLENOVÉ STOLŮ"),
            "Členové stolů",
            "Clenove_stolu",
            path => ChairAssignmentExporter.Export(path, rows, "Členové stolů"));
    }

    private async void OnPrintCommitteeReport_Click(object sender, RoutedEventArgs e)
    {
        if (Owner is not MainWindow mainWindow)
            return;

        // Builds committee entities in memory from both stages, with chairs listed first and
        // tagged Chairperson, then members tagged Member. These objects exist only for the report
        // and are not saved here.
        var assignments = _chairCandidates
            .Where(r => r.AssignedCommittee != null)
            .Select(r => new KomiseDegustator { CommitteeId = r.AssignedCommittee!.Id, Committee = r.AssignedCommittee!, Degustator = r.Degustator, Role = CommitteeRole.Chairperson })
            .Concat(_memberCandidates
                .Where(r => r.AssignedCommittee != null)
                .Select(r => new KomiseDegustator { CommitteeId = r.AssignedCommittee!.Id, Committee = r.AssignedCommittee!, Degustator = r.Degustator, Role = CommitteeRole.Member }))
            .ToList();

        if (assignments.Count == 0)
            return;

        // Variety names per committee are loaded for the report.
        var varietyNamesByCommittee = await _viewModel.LoadCommitteeVarietyNamesAsync();

        // Plánovačem vzniklé komise ještě nikdo neohodnotil - skóre tu není co nést.
        var averageScoresByCommittee = new Dictionary<int, decimal>();
        // Uses the same fallback to an empty name as the other reports.
        var exhibitionName = _viewModel.SelectedExhibitionYear?.Name ?? string.Empty;
        await mainWindow.ShowReportPreviewAsync(
            () => CommitteeAssignmentExporter.BuildPdfDocument(assignments, varietyNamesByCommittee, averageScoresByCommittee, exhibitionName, _viewModel.OrganizerName, false, _viewModel.IsFreeEdition),
            "Hodnotící komise u stolů",
            "Hodnotici_komise_u_stolu",
            path => CommitteeAssignmentExporter.Export(path, assignments, varietyNamesByCommittee, false));
    }
}
