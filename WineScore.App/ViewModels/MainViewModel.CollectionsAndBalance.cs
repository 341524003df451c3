/*
 * Keeps the main window's lists of years, samples, tables, tasters and scores, and builds filtered
 * or sorted WPF views over them once in the constructor. Each text filter property refreshes its
 * own view when it changes. A table's colour comes from its manual override, or else from the wine
 * types of its samples. These colours, together with the registered tasters' white, red or no
 * preference, feed a balance bar and Czech advice messages. All these counts are computed on read,
 * so the matching Notify method has to run after samples, tables or registrations change for bound
 * controls to update.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using WineScore.App.Services;
using WineScore.Data;
using WineScore.Data.Entities;

namespace WineScore.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// A one-slot semaphore, so at most one caller holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim _committeeMutationLock = new(1, 1);

    /// <summary>
    /// The collections are get-only and created once, so the views bound to them in the constructor
    /// stay attached; reloading has to clear and refill them rather than replace them.
    /// </summary>
    public ObservableCollection<ExhibitionYear> ExhibitionYears { get; } = new();
    public ObservableCollection<Winemaker> Winemakers { get; } = new();
    public ObservableCollection<Municipality> Municipalities { get; } = new();
    public ObservableCollection<Note> Notes { get; } = new();
    public ObservableCollection<Sample> Samples { get; } = new();
    public ObservableCollection<GrapeVariety> GrapeVarieties { get; } = new();
    public ObservableCollection<WineType> WineTypes { get; } = new();
    public ObservableCollection<WinePredicate> WinePredicates { get; } = new();
    public ObservableCollection<ResidualSugar> ResidualSugars { get; } = new();
    public ObservableCollection<Committee> Committees { get; } = new();
    public ObservableCollection<Degustator> Degustators { get; } = new();
    public ObservableCollection<KomiseDegustator> CommitteeTasters { get; } = new();
    /// <summary>
    /// Kept apart from Samples so the unallocated and allocated lists each get their own view;
    /// AllocatedSamples is rebuilt whenever the selected table changes.
    /// </summary>
    public ObservableCollection<Sample> UnallocatedSamples { get; } = [];
    public ObservableCollection<Sample> AllocatedSamples { get; } = [];
    public ObservableCollection<CommitteeScoreRow> CommitteeScoreRows { get; } = [];
    public ObservableCollection<MedalSetting> MedalSettings { get; } = new();
    public ObservableCollection<ScoreOverviewRow> ScoreOverview { get; } = new();

    [ObservableProperty] private string organizerName = string.Empty;
    [ObservableProperty] private string organizerAddress = string.Empty;
    [ObservableProperty] private string licenseMunicipalityText = string.Empty;
    [ObservableProperty] private int lastLabelCopyCount = 1;
    [ObservableProperty] private int singleLabelFontSize = 48;
    /// <summary>
    /// Each filter text below has an On...Changed handler that refreshes its view, since WPF
    /// re-runs a view's Filter predicate only on Refresh or when the collection itself changes.
    /// </summary>
    [ObservableProperty] private string winemakerFilter = string.Empty;
    [ObservableProperty] private string sampleFilter = string.Empty;
    [ObservableProperty] private string unallocatedSampleFilter = string.Empty;
    [ObservableProperty] private string degustatorFilter = string.Empty;
    [ObservableProperty] private string unregisteredDegustatorFilter = string.Empty;
    [ObservableProperty] private string scoreFilter = string.Empty;

    public MainViewModel(IDbContextFactory<WineScoreDbContext> dbContextFactory, AppSettingsService appSettingsService)
    {
        _dbContextFactory = dbContextFactory;
        _appSettingsService = appSettingsService;

        // GetDefaultView returns the one view WPF shares for a collection, so these filters also
        // apply to any control bound straight to the collection.
        WinemakersView = CollectionViewSource.GetDefaultView(Winemakers);
        WinemakersView.Filter = FilterWinemakers;
        ScoreOverviewView = CollectionViewSource.GetDefaultView(ScoreOverview);
        ScoreOverviewView.Filter = FilterScoreOverview;
        DegustatorsView = CollectionViewSource.GetDefaultView(Degustators);
        DegustatorsView.Filter = FilterDegustators;

        // Registered and unregistered tasters use two separate ListCollectionView instances over
        // the same Degustators list, because the shared default view already carries
        // FilterDegustators and a view holds only one filter and one sort order.
        var unregisteredView = new ListCollectionView(Degustators);
        unregisteredView.Filter = FilterUnregisteredDegustators;
        UnregisteredDegustatorsView = unregisteredView;

        var registeredView = new ListCollectionView(Degustators);
        registeredView.Filter = FilterRegisteredDegustators;
        RegisteredDegustatorsView = registeredView;
        // The sort names the property as a string, so renaming RegistrationOrder on Degustator is
        // not caught by the compiler.
        RegisteredDegustatorsView.SortDescriptions.Add(new SortDescription("RegistrationOrder", ListSortDirection.Ascending));

        UnallocatedSamplesView = CollectionViewSource.GetDefaultView(UnallocatedSamples);
        UnallocatedSamplesView.Filter = FilterUnallocatedSamples;
        // AllocatedSamplesView gets no filter and shows every sample in AllocatedSamples.
        AllocatedSamplesView = CollectionViewSource.GetDefaultView(AllocatedSamples);
        SamplesView = CollectionViewSource.GetDefaultView(Samples);
        SamplesView.Filter = FilterSamples;

        // A medal setting added with ExhibitionYearId 0 is stamped with the selected year's Id.
        // With no year selected it keeps 0, and settings arriving with a non-zero Id are left as
        // they are. Removals and resets carry no NewItems and are ignored.
        MedalSettings.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is null || SelectedExhibitionYear is null)
                return;

            foreach (MedalSetting setting in e.NewItems)
            {
                if (setting.ExhibitionYearId == 0)
                    setting.ExhibitionYearId = SelectedExhibitionYear.Id;
            }
        };
    }

    /// <summary>
    /// A newly selected year loads its samples, tables, scores and registrations, and is stored as
    /// the year that InitializeAsync opens at the next start.
    /// </summary>
    async partial void OnSelectedExhibitionYearChanged(ExhibitionYear? value)
    {
        // The title is built from the year name, so it is raised even when the selection becomes
        // null.
        OnPropertyChanged(nameof(ExhibitionTitleText));
        if (value is not null)
        {
            // Only a real year is remembered; clearing the selection leaves the stored Id
            // unchanged, but the reloads below still run.
            _appSettingsService.Current.LastOpenedExhibitionYearId = value.Id;
            _appSettingsService.Save();
        }

        // Samples finish loading before the tasters are reloaded; each await completes before the
        // next starts.
        await LoadSamplesAsync();
        await ReloadDegustatorsAsync();
    }

    /// <summary>
    /// A newly selected table shows its samples, seated tasters, score rows and colour.
    /// </summary>
    async partial void OnSelectedCommitteeChanged(Committee? value)
    {
        // The synchronous rebuild and colour notification come first, so the sample list and
        // colour buttons update before the two awaited reloads run in turn.
        RebuildAllocatedSamples();
        NotifyTableColorCounts();
        await ReloadCommitteeTastersAsync();
        await RebuildCommitteeScoreRowsAsync();
    }

    partial void OnOrganizerNameChanged(string value) => OnPropertyChanged(nameof(ExhibitionTitleText));

    partial void OnWinemakerFilterChanged(string value) => WinemakersView.Refresh();

    partial void OnSampleFilterChanged(string value) => SamplesView.Refresh();

    partial void OnUnallocatedSampleFilterChanged(string value) => UnallocatedSamplesView.Refresh();

    partial void OnDegustatorFilterChanged(string value) => DegustatorsView.Refresh();

    partial void OnScoreFilterChanged(string value) => ScoreOverviewView.Refresh();

    /// <summary>
    /// The winemaker suggestions follow the same filter as the unregistered tasters.
    /// </summary>
    partial void OnUnregisteredDegustatorFilterChanged(string value)
    {
        // The view is refreshed before ShowWinemakerSuggestions is raised, because that property
        // reads UnregisteredDegustatorsView.IsEmpty and would otherwise see the result of the
        // previous filter text.
        UnregisteredDegustatorsView.Refresh();
        OnPropertyChanged(nameof(MatchingWinemakers));
        OnPropertyChanged(nameof(ShowWinemakerSuggestions));
    }

    /// <summary>
    /// Each count scans Degustators on every read and includes only tasters registered in the
    /// current exhibition. These properties raise nothing themselves, so NotifyRegistrationCounts
    /// has to follow any change to registration or preference.
    /// </summary>
    public int RegisteredWhitePreferenceCount => Degustators.Count(d => d.IsRegisteredInCurrentExhibition && d.Preference == TasterPreference.White);
    public int RegisteredRedPreferenceCount => Degustators.Count(d => d.IsRegisteredInCurrentExhibition && d.Preference == TasterPreference.Red);
    public int RegisteredNonePreferenceCount => Degustators.Count(d => d.IsRegisteredInCurrentExhibition && d.Preference == TasterPreference.None);
    public int RegisteredDegustatorCount => RegisteredWhitePreferenceCount + RegisteredRedPreferenceCount + RegisteredNonePreferenceCount;

    /// <summary>Průměrný počet zaregistrovaných hodnotitelů na stůl (celkem, bez ohledu na barvu stolu).</summary>
    public string RegisteredPerTableText
    {
        // Example: 7 registered tasters over 2 white and 1 red table give 7 / 3 = 2.33, formatted
        // with "0.#" to one decimal and shown as "2,3" after the replace; 6 over 3 gives "2". With
        // no coloured table the text is a dash.
        get
        {
            // Tables counted as Empty, with no samples and no manual colour, are left out of the
            // average.
            var totalTables = WhiteTableCount + RedTableCount;
            return totalTables <= 0
                ? "—"
                : ((double)RegisteredDegustatorCount / totalTables).ToString("0.#").Replace('.', ',');
        }
    }

    private void NotifyRegistrationCounts()
    {
        // Also raises RegisteredPerTableText and the whole balance group, since both are computed
        // from these counts.
        OnPropertyChanged(nameof(RegisteredWhitePreferenceCount));
        OnPropertyChanged(nameof(RegisteredRedPreferenceCount));
        OnPropertyChanged(nameof(RegisteredNonePreferenceCount));
        OnPropertyChanged(nameof(RegisteredDegustatorCount));
        OnPropertyChanged(nameof(RegisteredPerTableText));
        NotifyPreferenceBalance();
    }

    /// <summary>
    /// True when at least one table is White or Red, either manually or by its samples.
    /// </summary>
    public bool HasTableColorDemand => WhiteTableCount + RedTableCount > 0;

    /// <summary>
    /// Tasters without a preference do not count here, so with only None tasters registered there
    /// is no balance to show.
    /// </summary>
    public bool HasPreferenceCommittedTasters =>
        RegisteredWhitePreferenceCount + RegisteredRedPreferenceCount > 0;

    public bool HasPreferenceBalanceData => HasTableColorDemand && HasPreferenceCommittedTasters;

    /// <summary>
    /// Share of coloured tables that are white; for example, 3 white and 1 red give 0.75. When no
    /// table has a colour, 0.5 serves as a neutral fallback.
    /// </summary>
    private double TableWhiteShare =>
        !HasTableColorDemand
            ? 0.5
            : (double)WhiteTableCount / (WhiteTableCount + RedTableCount);

    /// <summary>
    /// The number of registered tasters without a preference that SplitNoneForWhite assigns to
    /// white, given the preference counts and table counts; the rest of them count towards red.
    /// </summary>
    private int NoneForWhiteReserve =>
        MemberSeatingPlanner.SplitNoneForWhite(
            RegisteredWhitePreferenceCount,
            RegisteredRedPreferenceCount,
            RegisteredNonePreferenceCount,
            WhiteTableCount,
            RedTableCount);

    /// <summary>
    /// Effective white plus effective red always equals the three preference counts together, so
    /// once any White or Red taster is registered the divisor in TasterWhiteShare is positive.
    /// </summary>
    private int EffectiveWhiteCount => RegisteredWhitePreferenceCount + NoneForWhiteReserve;
    private int EffectiveRedCount =>
        RegisteredRedPreferenceCount + RegisteredNonePreferenceCount - NoneForWhiteReserve;

    /// <summary>
    /// Share of effective tasters leaning white; 0.5 when nobody has chosen White or Red.
    /// </summary>
    private double TasterWhiteShare =>
        !HasPreferenceCommittedTasters
            ? 0.5
            : (double)EffectiveWhiteCount / (EffectiveWhiteCount + EffectiveRedCount);

    /// <summary>
    /// Positive means the tables are whiter than the tasters, so white-preferring tasters are
    /// short; negative means the reverse. It is 0 when either side has no data. Example: a 0.75
    /// white table share with 4 and 4 effective tasters gives 0.75 - 0.5 = 0.25.
    /// </summary>
    public double PreferenceBalance =>
        !HasPreferenceBalanceData ? 0 : TableWhiteShare - TasterWhiteShare;

    /// <summary>
    /// Only one side ever has a non-zero fill: a negative balance fills the left and a positive one
    /// the right, and each remainder is 1 minus its fill. A balance of 0.25 gives a right fill of
    /// 0.25 and remainder 0.75, while the left stays at 0 and 1.
    /// </summary>
    public double PreferenceBalanceLeftFill => Math.Max(0, -PreferenceBalance);
    public double PreferenceBalanceLeftRemainder => 1 - PreferenceBalanceLeftFill;
    public double PreferenceBalanceRightFill => Math.Max(0, PreferenceBalance);
    public double PreferenceBalanceRightRemainder => 1 - PreferenceBalanceRightFill;

    public string PreferenceBalanceMessage
    {
        get
        {
            // These two checks mirror HasTableColorDemand and HasPreferenceCommittedTasters, so
            // PreferenceBalance below is never the no-data 0.
            if (!HasTableColorDemand)
                return "Nejsou ještě rozdělené vzorky ke stolům.";

            if (!HasPreferenceCommittedTasters)
                return "Zatím nikdo s preferencí.";

            var tableWhite = TableWhiteShare;
            var whiteTasters = EffectiveWhiteCount;
            var redTasters = EffectiveRedCount;

            // The needed count solves (w + x) / (w + r + x) = tableWhite for x extra white
            // tasters; for 0.75 with 4 and 4 effective tasters, x = (6 - 4) / 0.25 = 8. When every
            // coloured table is white no x can reach that share and the divisor would be 0, so the
            // message reports red-preferring tasters without a red table instead. Tasters without
            // a preference are not in that number.
            if (PreferenceBalance > 0)
            {
                return tableWhite >= 1
                    ? FormatSurplusMessage(RegisteredRedPreferenceCount, wineGenitive: "červeného", missingTableLabel: "červený stůl")
                    : FormatNeededMessage(
                        (tableWhite * (whiteTasters + redTasters) - whiteTasters) / (1 - tableWhite),
                        wineGenitive: "bílého");
            }

            // A zero balance lands here too, where the mirrored formula gives 0 and the message
            // reads balanced. A share of 0, meaning only red tables, would make the divisor 0, so
            // the white-preferring surplus is reported instead.
            return tableWhite <= 0
                ? FormatSurplusMessage(RegisteredWhitePreferenceCount, wineGenitive: "bílého", missingTableLabel: "bílý stůl")
                : FormatNeededMessage(
                    ((1 - tableWhite) * (whiteTasters + redTasters) - redTasters) / tableWhite,
                    wineGenitive: "červeného");
        }
    }

    private static string FormatNeededMessage(double needed, string wineGenitive)
    {
        // Halves round away from zero: 2.5 becomes 3, while 0.4 becomes 0 and counts as balanced,
        // as does any negative value.
        var count = (int)Math.Round(needed, MidpointRounding.AwayFromZero);
        if (count <= 0)
            return "Vyváženo.";

        // Czech plural forms: 1 takes the singular, 2 to 4 the few form, and everything else, 0
        // included, the many form. The same choice is repeated in FormatSurplusMessage and
        // PreferenceBalanceReserveMessage.
        string taster = count == 1 ? "hodnotitel" : count is >= 2 and <= 4 ? "hodnotitelé" : "hodnotitelů";
        return $"Chybí cca {count} {taster} s preferencí {wineGenitive} vína.";
    }

    private static string FormatSurplusMessage(int surplusCount, string wineGenitive, string missingTableLabel)
    {
        // A zero surplus reads as balanced even though the other colour has no table.
        if (surplusCount == 0)
            return "Vyváženo.";

        string taster = surplusCount == 1 ? "hodnotitel" : surplusCount is >= 2 and <= 4 ? "hodnotitelé" : "hodnotitelů";
        return $"Zaregistrováno {surplusCount} {taster} s preferencí {wineGenitive} vína, ale žádný {missingTableLabel}.";
    }

    /// <summary>
    /// True whenever the reserve message below would show a non-zero count.
    /// </summary>
    public bool HasPreferenceReserve => RegisteredNonePreferenceCount > 0;

    public string PreferenceBalanceReserveMessage
    {
        get
        {
            var count = RegisteredNonePreferenceCount;
            string taster = count == 1 ? "hodnotitel" : count is >= 2 and <= 4 ? "hodnotitelé" : "hodnotitelů";
            return $"K dispozici {count} {taster} bez preference.";
        }
    }

    /// <summary>
    /// Every balance property is computed, so all of them are raised together. Both
    /// NotifyRegistrationCounts and NotifyTableColorCounts call this, because the balance depends
    /// on tasters and on table colours.
    /// </summary>
    private void NotifyPreferenceBalance()
    {
        OnPropertyChanged(nameof(HasTableColorDemand));
        OnPropertyChanged(nameof(HasPreferenceCommittedTasters));
        OnPropertyChanged(nameof(HasPreferenceBalanceData));
        OnPropertyChanged(nameof(PreferenceBalance));
        OnPropertyChanged(nameof(PreferenceBalanceLeftFill));
        OnPropertyChanged(nameof(PreferenceBalanceLeftRemainder));
        OnPropertyChanged(nameof(PreferenceBalanceRightFill));
        OnPropertyChanged(nameof(PreferenceBalanceRightRemainder));
        OnPropertyChanged(nameof(PreferenceBalanceMessage));
        OnPropertyChanged(nameof(HasPreferenceReserve));
        OnPropertyChanged(nameof(PreferenceBalanceReserveMessage));
    }

    public async Task SaveDegustatorPreferenceAsync(Degustator degustator)
    {
        // Each call opens its own context from the factory and disposes it at the end.
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        var entity = await db.Degustators.FindAsync(degustator.Id);
        // A taster no longer in the database is skipped without error. The counts are still raised
        // because they read the in-memory Degustators list, whose object already carries the new
        // preference.
        if (entity is not null)
        {
            entity.Preference = degustator.Preference;
            await db.SaveChangesAsync();
        }

        NotifyRegistrationCounts();
    }

    public int UnoccupiedCommitteeCount => TotalCommitteeCount - OccupiedCommitteeCount;

    /// <summary>
    /// Counts distinct table Ids among samples; for example, samples on tables 1, 1 and 3 give 2.
    /// </summary>
    public int CommitteesWithSamplesCount =>
        Samples.Where(s => s.CommitteeId.HasValue).Select(s => s.CommitteeId).Distinct().Count();

    public int CommitteesWithoutSamplesCount => TotalCommitteeCount - CommitteesWithSamplesCount;

    /// <summary>Počty vzorků (příznak bílý / červený) přiřazených ke stolu.</summary>
    private (int Whites, int Reds) CountLeanings(int committeeId)
    {
        // Samples whose grape variety or wine type is missing are skipped, and a type name found
        // in neither set counts for neither colour. Each call scans all Samples.
        var typeNames = Samples
            .Where(s => s.CommitteeId == committeeId)
            .Select(s => s.GrapeVariety?.WineType?.Name)
            .Where(name => name != null);

        var whites = 0;
        var reds = 0;
        foreach (var name in typeNames)
        {
            // Because of the else-if, a name present in both sets counts only as white.
            if (WhiteLeaningWineTypeNames.Contains(name!)) whites++;
            else if (RedLeaningWineTypeNames.Contains(name!)) reds++;
        }
        return (whites, reds);
    }

    /// <summary>Jednoznačná barva podle navržených typů vzorků, nebo Empty. Remíza = Red.</summary>
    private TableColorCategory GetAutoDetectedColor(int committeeId)
    {
        // Example: 2 white-leaning and 2 red-leaning samples give Red by the tie rule, 3 and 1
        // give White, and a table whose samples match neither set is Empty.
        var (whites, reds) = CountLeanings(committeeId);
        if (whites == 0 && reds == 0)
            return TableColorCategory.Empty;
        return whites > reds ? TableColorCategory.White : TableColorCategory.Red;
    }

    /// <summary>Je homogenita vzorků neurčitá (oba příznaky má aspoň jeden vzorek)? Remíza se pak bere jako Red.</summary>
    private bool IsColorAmbiguous(int committeeId)
    {
        // Example: 3 white-leaning and 1 red-leaning sample are ambiguous, even though
        // auto-detection calls the table White.
        var (whites, reds) = CountLeanings(committeeId);
        return whites > 0 && reds > 0;
    }

    /// <summary>Ručně nastavená barva má přednost před automatickým odvozením.</summary>
    private TableColorCategory GetTableColorCategory(Committee committee) =>
        committee.ManualColor ?? GetAutoDetectedColor(committee.Id);

    /// <summary>
    /// Each count evaluates every table, and each automatic colour scans all samples, so one read
    /// costs tables times samples.
    /// </summary>
    public int WhiteTableCount => Committees.Count(c => GetTableColorCategory(c) == TableColorCategory.White);
    public int RedTableCount => Committees.Count(c => GetTableColorCategory(c) == TableColorCategory.Red);
    public int EmptyTableCount => TotalCommitteeCount - WhiteTableCount - RedTableCount;

    /// <summary>
    /// Returns a new list, so later changes to Committees or to colours do not alter it.
    /// </summary>
    public List<Committee> GetCommitteesByColor(TableColorCategory color) =>
        Committees.Where(c => GetTableColorCategory(c) == color).ToList();

    /// <summary>
    /// Empty when no table is selected, which disables both recolour commands below.
    /// </summary>
    public TableColorCategory SelectedCommitteeColorCategory =>
        SelectedCommittee is not null ? GetTableColorCategory(SelectedCommittee) : TableColorCategory.Empty;

    /// <summary>
    /// Recolouring is offered only as a switch between White and Red; a table whose colour is Empty
    /// can use neither command.
    /// </summary>
    public bool SelectedCommitteeCanSetWhite =>
        SelectedCommittee is not null && SelectedCommitteeColorCategory == TableColorCategory.Red;

    public bool SelectedCommitteeCanSetRed =>
        SelectedCommittee is not null && SelectedCommitteeColorCategory == TableColorCategory.White;

    /// <summary>
    /// Also covers the per-table average and, through NotifyPreferenceBalance, the balance bar,
    /// since all of them depend on the table colours.
    /// </summary>
    private void NotifyTableColorCounts()
    {
        OnPropertyChanged(nameof(WhiteTableCount));
        OnPropertyChanged(nameof(RedTableCount));
        OnPropertyChanged(nameof(EmptyTableCount));
        OnPropertyChanged(nameof(SelectedCommitteeColorCategory));
        OnPropertyChanged(nameof(SelectedCommitteeCanSetWhite));
        OnPropertyChanged(nameof(SelectedCommitteeCanSetRed));
        OnPropertyChanged(nameof(RegisteredPerTableText));
        NotifyPreferenceBalance();
    }

    [RelayCommand]
    private async Task SetCommitteeColorWhiteAsync() =>
        await SetCommitteeColorAsync(TableColorCategory.White);

    [RelayCommand]
    private async Task SetCommitteeColorRedAsync() =>
        await SetCommitteeColorAsync(TableColorCategory.Red);

    private async Task SetCommitteeColorAsync(TableColorCategory newColor)
    {
        // Choosing the colour the table already has does nothing: no prompt and no database write.
        if (SelectedCommittee is null) return;

        var committeeId = SelectedCommittee.Id;
        if (GetTableColorCategory(SelectedCommittee) == newColor)
            return;

        // Při jednoznačné homogenitě vzorků varujeme, než barvu stolu přepíšeme.
        var detectedColor = GetAutoDetectedColor(committeeId);
        // The prompt appears only when the samples point clearly to the other colour. For example,
        // switching a table with 3 white-leaning and 0 red-leaning samples to Red asks first. A
        // 3-and-1 table is ambiguous and switches without asking, as does a table whose samples
        // give no colour.
        if (!IsColorAmbiguous(committeeId) && detectedColor != TableColorCategory.Empty && detectedColor != newColor)
        {
            var confirmed = MessageBox.Show(
                "Podle přiřazených vzorků má tento stůl jednoznačně určenou barvu. Opravdu ji přepsat?",
                "WineScore", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            if (!confirmed)
                return;
        }

        // The in-memory ManualColor is set before the database write, so the counts raised
        // afterwards reflect it even if the row is not found. From then on the table's samples no
        // longer decide its colour.
        SelectedCommittee.ManualColor = newColor;
        // committeeId, read before the prompt, picks the row to update.
        await using (var db = await _dbContextFactory.CreateDbContextAsync())
        {
            var entity = await db.Committees.FindAsync(committeeId);
            if (entity is not null)
            {
                entity.ManualColor = newColor;
                await db.SaveChangesAsync();
            }
        }

        NotifyTableColorCounts();
    }

    [ObservableProperty]
    private int? organizerMunicipalityId;
    /// <summary>
    /// These licence properties are derived from OrganizerIsRegistered and raise no notifications
    /// of their own.
    /// </summary>
    public bool OrganizerEditable => !OrganizerIsRegistered;
    public bool IsPaidEdition => OrganizerIsRegistered;
    public bool IsFreeEdition => !OrganizerIsRegistered;
    public string OrganizerActionLabel => OrganizerIsRegistered ? "Uvolnit licenci" : "Registrovat program";
    public string LicenseDisplayName => IsPaidEdition
        ? "Placená verze – bez omezení"
        : "Free verze (zpracování omezeno na 100 vzorků)";

    public DateTime? LicenseExpiresAtUtc { get; private set; }

    /// <summary>
    /// The stored UTC time is shown in local time as day, month and year; without an expiry the
    /// label is empty.
    /// </summary>
    public string LicenseExpirationLabel => LicenseExpiresAtUtc is { } expires
        ? $"Licence platí do {expires.ToLocalTime():d. M. yyyy}"
        : string.Empty;

    /// <summary>
    /// ToString(3) keeps the first three version components; the Czech fallback text is used when
    /// the assembly reports no version.
    /// </summary>
    public string AppVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "neznámá";

    /// <summary>
    /// Rebuilt on every read; OnSelectedExhibitionYearChanged and OnOrganizerNameChanged raise it
    /// when either input changes.
    /// </summary>
    public string ExhibitionTitleText =>
        ReportHeader.Build(SelectedExhibitionYear?.Name ?? string.Empty, OrganizerName);

    /// <summary>
    /// Recomputed on every read from the unregistered-taster filter text, and raised from
    /// OnUnregisteredDegustatorFilterChanged.
    /// </summary>
    public IReadOnlyList<Winemaker> MatchingWinemakers =>
        WinemakerMunicipalityMatcher.FindMatches(Winemakers, UnregisteredDegustatorFilter);

    /// <summary>
    /// Suggestions show only when the filter text matches some winemaker but no unregistered
    /// taster.
    /// </summary>
    public bool ShowWinemakerSuggestions =>
        MatchingWinemakers.Count > 0 && UnregisteredDegustatorsView.IsEmpty;

    private bool FilterDegustators(object obj)
    {
        // This view holds only registered tasters, whatever the text. The text is matched
        // case-insensitively against name and municipality joined by a space, so a query can span
        // the end of the name and the start of the municipality. A blank or whitespace-only filter
        // shows every registered taster; a non-blank one is used untrimmed.
        if (obj is not Degustator degustator || !degustator.IsRegisteredInCurrentExhibition)
            return false;

        if (string.IsNullOrWhiteSpace(DegustatorFilter))
            return true;

        return (degustator.Name + " " + degustator.Municipality?.Name)
            .Contains(DegustatorFilter, StringComparison.OrdinalIgnoreCase);
    }

    private bool FilterUnregisteredDegustators(object obj)
    {
        // Mirrors FilterDegustators for tasters not registered in the current exhibition, with its
        // own filter text.
        if (obj is not Degustator degustator || degustator.IsRegisteredInCurrentExhibition)
            return false;

        if (string.IsNullOrWhiteSpace(UnregisteredDegustatorFilter))
            return true;

        return (degustator.Name + " " + degustator.Municipality?.Name)
            .Contains(UnregisteredDegustatorFilter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies no text filter. Like any view filter it is re-evaluated only on Refresh or a
    /// collection change, so toggling IsRegisteredInCurrentExhibition on an item does not by itself
    /// move it between the registered and unregistered lists.
    /// </summary>
    private bool FilterRegisteredDegustators(object obj) =>
        obj is Degustator degustator && degustator.IsRegisteredInCurrentExhibition;

    private bool FilterWinemakers(object obj)
    {
        // The blank check comes before the type test, so with no filter text every item passes.
        if (string.IsNullOrWhiteSpace(WinemakerFilter))
            return true;

        return obj is Winemaker winemaker
            && (winemaker.Name + " " + winemaker.Municipality?.Name)
                .Contains(WinemakerFilter, StringComparison.OrdinalIgnoreCase);
    }

    private bool FilterSamples(object obj)
    {
        if (string.IsNullOrWhiteSpace(SampleFilter))
            return true;

        // Null parts become empty text in the interpolation, and the query is matched against the
        // whole joined line, so a typed number can hit the competition number, the vintage or the
        // note alike.
        return obj is Sample sample
            && $"{sample.CompetitionNumber} {sample.Winemaker?.Name} {sample.GrapeVariety?.Name} {sample.WineVintage} {sample.WinePredicate?.Name} {sample.Note}"
                .Contains(SampleFilter, StringComparison.OrdinalIgnoreCase);
    }

    private bool FilterUnallocatedSamples(object obj)
    {
        if (string.IsNullOrWhiteSpace(UnallocatedSampleFilter))
            return true;

        // Same fields and matching as FilterSamples, but driven by UnallocatedSampleFilter, so the
        // two lists filter independently.
        return obj is Sample sample
            && $"{sample.CompetitionNumber} {sample.Winemaker?.Name} {sample.GrapeVariety?.Name} {sample.WineVintage} {sample.WinePredicate?.Name} {sample.Note}"
                .Contains(UnallocatedSampleFilter, StringComparison.OrdinalIgnoreCase);
    }

    private bool FilterScoreOverview(object obj)
    {
        if (string.IsNullOrWhiteSpace(ScoreFilter))
            return true;

        // Points are included, so a typed number may match a score as well as a competition number
        // or vintage. The interpolation formats numbers with the current culture.
        return obj is ScoreOverviewRow row
            && $"{row.WinemakerName} {row.Town} {row.CompetitionNumber} {row.GrapeVarietyName} {row.WinePredicateName} {row.Note} {row.WineVintage} {row.Points}"
                .Contains(ScoreFilter, StringComparison.OrdinalIgnoreCase);
    }
}
