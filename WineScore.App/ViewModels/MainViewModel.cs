/*
 * Exposes a wine competition's selections, counters, statistics and export switches to a WPF UI as
 * a CommunityToolkit observable object. Each [ObservableProperty] field gets a generated property,
 * and [NotifyPropertyChangedFor] also raises change events for the computed properties that depend
 * on it. The settings-backed properties read AppSettingsService.Current on every access. The
 * statistics and labels are recomputed on each read from the class's Samples, ScoreOverview and
 * CommitteeScoreRows collections, so they hold no cached state.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using WineScore.App.Services;
using WineScore.Data;
using WineScore.Data.Entities;

namespace WineScore.App.ViewModels;

public partial class MainViewModel : ObservableObject {
    private readonly IDbContextFactory<WineScoreDbContext> _dbContextFactory;
    /// <summary>
    /// Read on every access of the settings-backed properties below, so a changed setting shows on
    /// the next read; those properties raise no change events of their own here.
    /// </summary>
    private readonly AppSettingsService _appSettingsService;

    [ObservableProperty]
    private int tasterCount;
    /// <summary>
    /// Setting a new value also raises PropertyChanged for UnoccupiedCommitteeCount and
    /// CommitteesWithoutSamplesCount, so bindings to them refresh without separate notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UnoccupiedCommitteeCount), nameof(CommitteesWithoutSamplesCount))]
    private int totalCommitteeCount;
    /// <summary>
    /// A new value also refreshes bindings to UnoccupiedCommitteeCount.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UnoccupiedCommitteeCount))]
    private int occupiedCommitteeCount;

    /// <summary>
    /// A plain field with no generated property, so changing it raises no change event.
    /// </summary>
    private int _organizerId;
    /// <summary>
    /// One change here re-raises six dependent properties, so the edition, license and
    /// organizer-action bindings refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OrganizerEditable), nameof(IsPaidEdition), nameof(IsFreeEdition),
        nameof(OrganizerActionLabel), nameof(LicenseDisplayName), nameof(LicenseExpirationLabel))]
    private bool organizerIsRegistered;
    [ObservableProperty]
    private float singleLabelOffsetTopMm;
    [ObservableProperty]
    private float singleLabelOffsetLeftMm;
    [ObservableProperty]
    private bool useLabelPrinter;
    [ObservableProperty]
    private float? labelPrinterHeightMm;
    [ObservableProperty]
    private float? labelPrinterWidthMm;
    
    [ObservableProperty]
    private ExhibitionYear? selectedExhibitionYear;
    [ObservableProperty]
    private Committee? selectedCommittee;
    [ObservableProperty]
    private Sample? selectedUnallocatedSample;
    [ObservableProperty]
    private Sample? selectedAllocatedSample;
    [ObservableProperty]
    private KomiseDegustator? selectedCommitteeTaster;
    [ObservableProperty]
    private Degustator? selectedDegustator;
    [ObservableProperty]
    private Degustator? selectedUnregisteredDegustator;
    [ObservableProperty]
    private Degustator? selectedRegisteredDegustator;
    [ObservableProperty]
    private CommitteeRole? roleToAssign;
    [ObservableProperty]
    private ScoreOverviewRow? selectedScoreOverviewRow;
    [ObservableProperty]
    private MedalSetting? selectedMedalSetting;
    [ObservableProperty]
    private Winemaker? selectedWinemaker;
    [ObservableProperty]
    private Sample? selectedSample;
    [ObservableProperty]
    private GrapeVariety? selectedGrapeVariety;
    [ObservableProperty]
    private WineType? selectedWineType;
    [ObservableProperty]
    private WinePredicate? selectedWinePredicate;
    [ObservableProperty]
    private Municipality? selectedMunicipality;
    [ObservableProperty]
    private Note? selectedNote;

    /// <summary>
    /// Score overview sorting starts in points order.
    /// </summary>
    private ScoreOverviewSortMode _scoreOverviewSortMode = ScoreOverviewSortMode.ByPoints;

    public bool SplitSampleNumberAndAbbreviation =>
        _appSettingsService.Current.SplitSampleNumberAndAbbreviation;

    public bool ScoreOverviewExportWithoutPoints =>
        _appSettingsService.Current.ScoreOverviewExportWithoutPoints;

    public bool NewDegustatorAutoRegisters =>
        _appSettingsService.Current.NewDegustatorAutoRegisters;

    public bool TruncateLongNamesInPdfExports =>
        _appSettingsService.Current.TruncateLongNamesInPdfExports;

    public PdfTableStyle PdfTableStyle =>
        _appSettingsService.Current.PdfTableStyle;

    /// <summary>Sloupec „Přívlastek“ v bodovacím listu (PDF).</summary>
    public bool ScoringSheetShowPredicate =>
        _appSettingsService.Current.ScoringSheetShowPredicate;

    /// <summary>Sloupec „Pozn.“ v bodovacím listu (PDF).</summary>
    public bool ScoringSheetShowNote =>
        _appSettingsService.Current.ScoringSheetShowNote;

    /// <summary>Sloupec „Přívlastek“ v tabulce hodnocení (PDF).</summary>
    public bool TastingListSummaryShowPredicate =>
        _appSettingsService.Current.TastingListSummaryShowPredicate;

    /// <summary>Sloupec „Cukr“ v tabulce hodnocení (PDF).</summary>
    public bool TastingListSummaryShowSugar =>
        _appSettingsService.Current.TastingListSummaryShowSugar;

    /// <summary>Sloupec „Pozn.“ v tabulce hodnocení (PDF).</summary>
    public bool TastingListSummaryShowNote =>
        _appSettingsService.Current.TastingListSummaryShowNote;

    public bool RankedByVarietyShowPredicate =>
        _appSettingsService.Current.RankedByVarietyShowPredicate;

    public bool RankedByVarietyShowSugar =>
        _appSettingsService.Current.RankedByVarietyShowSugar;

    public bool RankedByVarietyShowNote =>
        _appSettingsService.Current.RankedByVarietyShowNote;

    public bool RankedByMunicipalityShowSugar =>
        _appSettingsService.Current.RankedByMunicipalityShowSugar;

    public bool RankedByMunicipalityShowNote =>
        _appSettingsService.Current.RankedByMunicipalityShowNote;

    /// <summary>Katalog vystavovatelů (PDF).</summary>
    public bool ExhibitorCatalogShowPredicate =>
        _appSettingsService.Current.ExhibitorCatalogShowPredicate;

    public bool ExhibitorCatalogShowSugar =>
        _appSettingsService.Current.ExhibitorCatalogShowSugar;

    public bool ExhibitorCatalogShowNote =>
        _appSettingsService.Current.ExhibitorCatalogShowNote;

    /// <summary>Výsledky odrůdových absolutních vítězů (PDF).</summary>
    public bool VarietyWinnersShowPredicate =>
        _appSettingsService.Current.VarietyWinnersShowPredicate;

    public bool VarietyWinnersShowNote =>
        _appSettingsService.Current.VarietyWinnersShowNote;

    /// <summary>Kompletní přehled vzorků (PDF).</summary>
    public bool CompleteSampleOverviewShowPredicate =>
        _appSettingsService.Current.CompleteSampleOverviewShowPredicate;

    public bool CompleteSampleOverviewShowSugar =>
        _appSettingsService.Current.CompleteSampleOverviewShowSugar;

    public bool CompleteSampleOverviewShowNote =>
        _appSettingsService.Current.CompleteSampleOverviewShowNote;

    /// <summary>
    /// Each view starts over its own empty list, so bindings have a non-null view before any data
    /// arrives.
    /// </summary>
    public ICollectionView WinemakersView { get; } = CollectionViewSource.GetDefaultView(new ListCollectionView(new List<object>()));
    public ICollectionView ScoreOverviewView { get; } = CollectionViewSource.GetDefaultView(new ListCollectionView(new List<object>()));
    public ICollectionView DegustatorsView { get; } = CollectionViewSource.GetDefaultView(new ListCollectionView(new List<object>()));
    public ICollectionView UnallocatedSamplesView { get; } = CollectionViewSource.GetDefaultView(new ListCollectionView(new List<object>()));
    public ICollectionView AllocatedSamplesView { get; } = CollectionViewSource.GetDefaultView(new ListCollectionView(new List<object>()));
    public ICollectionView SamplesView { get; } = CollectionViewSource.GetDefaultView(new ListCollectionView(new List<object>()));
    public ICollectionView UnregisteredDegustatorsView { get; } = CollectionViewSource.GetDefaultView(new ListCollectionView(new List<object>()));
    public ICollectionView RegisteredDegustatorsView { get; } = CollectionViewSource.GetDefaultView(new ListCollectionView(new List<object>()));

    /// <summary>
    /// These counts are recomputed on every read; ExhibitorCount counts distinct WinemakerId
    /// values, so samples from winemakers 4, 4 and 7 give 2.
    /// </summary>
    public int AllocatedSampleCount => AllocatedSamples.Count;
    public int SampleCount => Samples.Count;
    public int ExhibitorCount => Samples.Select(s => s.WinemakerId).Distinct().Count();
    public int RepresentedGrapeVarietyCount => Samples.Select(s => s.GrapeVarietyId).Distinct().Count();

    /// <summary>
    /// Only samples with a committee are grouped; with committees holding 5 and 3 samples this
    /// gives 5. DefaultIfEmpty(0) makes it return 0 instead of throwing when no sample is assigned.
    /// </summary>
    public int MaxSamplesPerTable =>
        Samples.Where(s => s.CommitteeId is not null)
            .GroupBy(s => s.CommitteeId)
            .Select(g => g.Count())
            .DefaultIfEmpty(0)
            .Max();

    /// <summary>
    /// Same grouping as MaxSamplesPerTable; committees with 5 and 3 samples give 3, and no assigned
    /// samples give 0.
    /// </summary>
    public int MinSamplesPerTable =>
        Samples.Where(s => s.CommitteeId is not null)
            .GroupBy(s => s.CommitteeId)
            .Select(g => g.Count())
            .DefaultIfEmpty(0)
            .Min();

    public string OldestSampleLabel {
        get {
            // Vintages of zero or below are skipped; among equal vintages the sample first in
            // Samples order is taken, because OrderBy keeps the original order of ties.
            var s = Samples
                .Where(s => s.WineVintage > 0)
                .OrderBy(s => s.WineVintage)
                .FirstOrDefault();
            // A dash is shown when no sample has a positive vintage; a missing grape variety
            // leaves the name part empty.
            return s is null ? "—" : $"{s.GrapeVariety?.Name} – {s.CompetitionNumber} ({s.WineVintage})";
        }
    }

    public string MostCommonGrapeVarietyLabel {
        get {
            // Grouping is by variety name, so distinct varieties sharing a name are counted
            // together; on equal counts the group whose name appears first in Samples wins.
            var group = Samples
                .Where(s => s.GrapeVariety is not null)
                .GroupBy(s => s.GrapeVariety!.Name)
                .Select(g => new { g.Key, Count = g.Count() })
                .OrderByDescending(g => g.Count)
                .FirstOrDefault();
            return group is null ? "—" : $"{group.Key} ({group.Count}×)";
        }
    }

    /// <summary>
    /// The empty check is needed because Min, Max and Average over an empty sequence of decimals
    /// throw.
    /// </summary>
    public string MinScoreLabel =>
        ScoreOverview.Count == 0 ? "—" : FormatScore(ScoreOverview.Min(r => r.Points));

    public string MaxScoreLabel =>
        ScoreOverview.Count == 0 ? "—" : FormatScore(ScoreOverview.Max(r => r.Points));

    public string AverageScoreLabel =>
        ScoreOverview.Count == 0 ? "—" : FormatScore(ScoreOverview.Average(r => r.Points));

    public int ScoreOverviewCount => ScoreOverview.Count;
    /// <summary>
    /// Samples with no score overview row; for example 40 samples and 35 rows give 5.
    /// </summary>
    public int ScoreOverviewUnscoredCount => SampleCount - ScoreOverviewCount;

    /// <summary>
    /// Keeps at most one decimal digit and forces a comma separator when the formatter emits a
    /// period: 86.0 becomes "86" and 87.46 becomes "87,5".
    /// </summary>
    private static string FormatScore(decimal points) =>
        points.ToString("0.#").Replace('.', ',');

    public int CommitteeAllocatedCount => CommitteeScoreRows.Count;
    /// <summary>
    /// A row counts as scored as soon as its points are entered.
    /// CommitteeUnscoredCount is therefore the number of rows without points.
    /// </summary>
    public int CommitteeScoredCount => CommitteeScoreRows.Count(r => r.Points is not null);
    /// <summary>
    /// With 12 rows of which 9 have points, this gives 3.
    /// </summary>
    public int CommitteeUnscoredCount => CommitteeAllocatedCount - CommitteeScoredCount;

    /// <summary>Zpráva do prázdného stavu tabulky; null když data nejsou prázdná.</summary>
    public string? CommitteeScoreEmptyMessage {
        get {
            // The no-committee check comes first, so its message wins even when rows exist.
            if (TotalCommitteeCount == 0)
                return "Neexistuje žádný hodnotící stůl.";
            if (CommitteeAllocatedCount == 0)
                return "Žádný vzorek nebyl přiřazen ke stolu k hodnocení.";
            return null;
        }
    }

    /// <summary>
    /// These two properties are complementary: exactly one of the message and the grid is visible
    /// at any time.
    /// </summary>
    public Visibility CommitteeScoreEmptyMessageVisibility =>
        CommitteeScoreEmptyMessage is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility CommitteeScoreGridVisibility =>
        CommitteeScoreEmptyMessage is null ? Visibility.Visible : Visibility.Collapsed;
}
