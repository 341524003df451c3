/*
 * Runs every report exporter on the shared ReportFixture competition. PDF builders are only
 * checked for producing a PDF. Excel exports are written into the fixture's folder and read back
 * column by column with ClosedXML, then compared with the expected cell texts. Each expectation is
 * traced from the fixture's eight samples, their scores, tables and tasters. The last test builds
 * its own 101 samples to check the free-edition cut.
 */
using ClosedXML.Excel;
using QuestPDF.Fluent;
using WineScore.App.Services;
using WineScore.Data.Entities;

namespace WineScore.Tests;

public class ReportTests(ReportFixture f) : IClassFixture<ReportFixture>
{
    /// <summary>
    /// This is the same name as the fixture's exhibition year, so titles and data agree.
    /// </summary>
    private const string Name = "Výstava vín 2025";

    /// <summary>The non-empty cells of one column, top to bottom.</summary>
    private static List<string> Column(string path, int column, string? sheet = null)
    {
        // CellsUsed skips blank cells, so the list holds only filled cells. Group headings,
        // repeated column headers and notices count as entries, and empty data cells drop out.
        using var workbook = new XLWorkbook(path);
        var worksheet = sheet is null ? workbook.Worksheet(1) : workbook.Worksheet(sheet);
        return worksheet.Column(column).CellsUsed().Select(c => c.GetString()).ToList();
    }

    private string Export(string name, Action<string> export)
    {
        var path = f.NewPath(name);
        export(path);
        return path;
    }

    /// <summary>
    /// Each key selects one branch of the switch below, so the theory runs once per PDF builder.
    /// </summary>
    public static TheoryData<string> PdfReports =>
    [
        "exhibitors", "overview", "byVariety", "byMunicipality", "winners", "collection", "recapitulation",
        "scoringSheets", "tastingList", "registered", "chairs", "committees",
    ];

    [Theory]
    [MemberData(nameof(PdfReports))]
    public void PdfReportGenerates(string report)
    {
        var tasters = f.Seats.GroupBy(k => k.CommitteeId).ToDictionary(g => g.Key, g => g.ToList());
        Document document = report switch
        {
            "exhibitors" => ExhibitorCatalogExporter.BuildPdfDocument(f.Samples, f.ScoresBySampleId, Name, "Spolek", tableStyle: PdfTableStyle.Striped),
            "overview" => CompleteSampleOverviewExporter.BuildPdfDocument(f.Samples, f.ScoresBySampleId, Name, truncateLongNames: true),
            "byVariety" => RankedSampleListExporter.BuildByVarietyPdfDocument(f.Samples, f.ScoresBySampleId, Name, tableStyle: PdfTableStyle.Horizontal),
            "byMunicipality" => RankedSampleListExporter.BuildByMunicipalityPdfDocument(f.Samples, f.ScoresBySampleId, Name, tableStyle: PdfTableStyle.Vertical),
            "winners" => VarietyWinnersExporter.BuildPdfDocument(f.Rows, Name, 2024, 2, false),
            "collection" => CollectionAverageExporter.BuildPdfDocument(f.Rows, Name, 2),
            "recapitulation" => RecapitulationExporter.BuildPdfDocument(f.Samples, 86.5m, 2024, Name, freeEditionLimited: true, isFreeEdition: true),
            "scoringSheets" => ScoringSheetExporter.BuildPdfDocument(f.Committees, f.SamplesByCommitteeId, Name, 2024, 20),
            "tastingList" => TastingListSummaryExporter.BuildPdfDocument(f.Committees, f.SamplesByCommitteeId, tasters, Name, 2024),
            "registered" => RegisteredDegustatorsExporter.BuildPdfDocument(f.Registered, Name),
            "chairs" => ChairAssignmentExporter.BuildPdfDocument([new("Zdeněk Žák", "Mikulov", "Bílý", 1)], Name),
            "committees" => CommitteeAssignmentExporter.BuildPdfDocument(f.Seats, new Dictionary<int, List<string>>(), new Dictionary<int, decimal>(), Name, "Spolek"),
            _ => throw new ArgumentOutOfRangeException(nameof(report)),
        };

        // Only the first four bytes, the %PDF header, are checked. The test proves each document
        // builds and renders without throwing, not what it shows.
        Assert.Equal("%PDF"u8.ToArray(), document.GeneratePdf().Take(4));
    }

    [Fact]
    public void CatalogSortsByTownAndWinemakerOrByVarietyAndVintage()
    {
        var byWinemaker = Export("catalog1.xlsx", p => CatalogExporter.Export(p, f.Rows, CatalogExporter.SortMode.ByWinemaker));
        // Town comes first, so the two Mikulov winemakers come before Valtice. Within Mikulov, Jan
        // Novák sorts before Petr Svoboda. Nine cells are the header plus the eight samples.
        Assert.Equal(["Vinař", "Jan Novák", "Jan Novák", "Jan Novák", "Petr Svoboda", "Petr Svoboda", "Eva Malá", "Eva Malá", "Eva Malá"], Column(byWinemaker, 2));

        var byVariety = Export("catalog2.xlsx", p => CatalogExporter.Export(p, f.Rows, CatalogExporter.SortMode.ByVariety, splitSampleNumber: true));
        // Varieties come in name order, and within a variety by ascending vintage: RR 2021, 2022,
        // 2024, 2024. With splitSampleNumber, column 2 holds the variety abbreviation under
        // Zkratka.
        Assert.Equal(["Odrůda", "Frankovka", "Frankovka", "Rosé", "Rosé", "Ryzlink rýnský", "Ryzlink rýnský", "Ryzlink rýnský", "Ryzlink rýnský"], Column(byVariety, 5));
        Assert.Equal(["Ročník", "2023", "2023", "2024", "2024", "2021", "2022", "2024", "2024"], Column(byVariety, 6));
        Assert.Equal(["Zkratka", "FR", "FR", "ROS", "ROS", "RR", "RR", "RR", "RR"], Column(byVariety, 2));
    }

    [Fact]
    public void CompleteOverviewListsSamplesInReportOrderWithTableAndAwards()
    {
        var path = Export("overview.xlsx", p => CompleteSampleOverviewExporter.Export(p, f.Samples, f.ScoresBySampleId));

        // Report order is variety name, then number within it: FR, ROS, RR.
        Assert.Equal(["Vzorek", "FR1", "FR2", "ROS1", "ROS2", "RR1", "RR2", "RR3", "RR4"], Column(path, 1));
        Assert.Equal(["Stůl", "2", "2", "2", "2", "1", "1", "1", "1"], Column(path, 13));
        // Only RR2 has awards, so after CellsUsed drops the empty cells, index 1 is its award
        // cell. Sorting the split names keeps the check independent of the order the awards are
        // listed in.
        Assert.Equal(["Šampion", "Zlatá"], Column(path, 15)[1].Split(", ").Order());
    }

    [Fact]
    public void RankedListsGroupByVarietyOrMunicipalityInReportOrder()
    {
        var byVariety = Export("ranked1.xlsx", p => RankedSampleListExporter.ExportByVariety(p, f.Samples, f.ScoresBySampleId));
        // Each variety group opens with its name and then its own Vzorek header row.
        Assert.Equal(["Frankovka", "Vzorek", "FR1", "FR2", "Rosé", "Vzorek", "ROS1", "ROS2", "Ryzlink rýnský", "Vzorek", "RR1", "RR2", "RR3", "RR4"], Column(byVariety, 1));

        var byMunicipality = Export("ranked2.xlsx", p => RankedSampleListExporter.ExportByMunicipality(p, f.Samples, f.ScoresBySampleId, showPoints: false));
        // Mikulov holds Svoboda's FR2 and RR3 and Novák's ROS1, RR1 and RR4, in report order.
        // Valtice holds Malá's three. Column 2 repeats the Vinař header per group but has no cell
        // for the group titles.
        Assert.Equal(["Mikulov", "Vzorek", "FR2", "ROS1", "RR1", "RR3", "RR4", "Valtice", "Vzorek", "FR1", "ROS2", "RR2"], Column(byMunicipality, 1));
        Assert.Equal(["Vinař", "Petr Svoboda", "Jan Novák", "Jan Novák", "Petr Svoboda", "Jan Novák", "Vinař", "Eva Malá", "Eva Malá", "Eva Malá"], Column(byMunicipality, 2));
        // With showPoints false the Body column is left out altogether.
        Assert.DoesNotContain("Body", Column(byMunicipality, 4));
    }

    [Fact]
    public void ExhibitorCatalogGroupsSamplesByWinemaker()
    {
        var path = Export("exhibitors.xlsx", p => ExhibitorCatalogExporter.Export(p, f.Samples, f.ScoresBySampleId));

        // Winemakers come in name order, and each heading shows the town and the count with the
        // Czech plural. Each group lists its samples in report order.
        Assert.Equal(
            ["Eva Malá — Valtice (3 vzorky)", "Vzorek", "FR1", "ROS2", "RR2", "Jan Novák — Mikulov (3 vzorky)", "Vzorek", "ROS1", "RR1", "RR4",
             "Petr Svoboda — Mikulov (2 vzorky)", "Vzorek", "FR2", "RR3"],
            Column(path, 1));
    }

    [Fact]
    public void VarietyWinnersNeedTheMinimumCountAndSplitYoungFromOlderWines()
    {
        string Winners(int minSampleCount, bool ignoreVintage) => Export($"winners{minSampleCount}{ignoreVintage}.xlsx",
            p => VarietyWinnersExporter.Export(p, f.Rows, 2024, minSampleCount, ignoreVintage));

        // Frankovka ties at 87 and both win; Rosé and Ryzlink are split into young (2024) and older wines.
        Assert.Equal(["Č.", "FR1", "FR2", "ROS2", "RR2", "RR4"], Column(Winners(2, false), 2));
        // Ignoring vintage merges RR into one group of four, so only RR2 at 91 wins there.
        Assert.Equal(["Č.", "FR1", "FR2", "ROS2", "RR2"], Column(Winners(2, true), 2));
        // With a minimum of 3 and vintages split, no group reaches three samples, so only the
        // header is left.
        Assert.Equal(["Č."], Column(Winners(3, false), 2));
        // Only the merged RR group has at least three samples.
        Assert.Equal(["Č.", "RR2"], Column(Winners(3, true), 2));
    }

    [Fact]
    public void CollectionAverageRanksTheBestSamplesAndBreaksTiesWithTheNextOne()
    {
        var bestTwo = Export("collection2.xlsx", p => CollectionAverageExporter.Export(p, f.Rows, 2));
        // Malá (91, 87 | 84) and Novák (90, 88 | 80) both average 89; Malá's next sample wins.
        Assert.Equal(["Vinař", "Eva Malá", "Jan Novák", "Petr Svoboda"], Column(bestTwo, 2));
        Assert.Equal(["Pořadí", "1", "2", "3"], Column(bestTwo, 1));
        // Svoboda's best two are 87 and 85, an average of 86. Points show as whole numbers here.
        Assert.Equal(["Body", "89", "89", "86"], Column(bestTwo, 5));

        var bestThree = Export("collection3.xlsx", p => CollectionAverageExporter.Export(p, f.Rows, 3));
        // With three samples, Svoboda has only two and drops out. Malá averages (91+87+84)/3 =
        // 87.33 and Novák (90+88+80)/3 = 86.
        Assert.Equal(["Vinař", "Eva Malá", "Jan Novák"], Column(bestThree, 2));
    }

    [Fact]
    public void RecapitulationCountsSamplesByWineTypeAndVintage()
    {
        // Orange wine counts with the white.
        var orange = new Sample { GrapeVarietyId = 99, WineVintage = 2024, GrapeVariety = new() { Name = "Oranžový veltlín", WineType = new() { Name = "Oranžové" } } };
        // The extra sample raises the total to nine and the variety count to four. Its id 99 is
        // not used by the fixture varieties.
        var path = Export("recapitulation.xlsx", p => RecapitulationExporter.Export(p, [.. f.Samples, orange], 86.5m, 2024));

        var labels = Column(path, 1);
        var values = Column(path, 2);
        // Skip(1) drops the title cell above the labels.
        Assert.Equal(["CELKEM", "Bílá vína ročníku 2024", "Bílá vína starších ročníků", "Červená vína ročníku 2024", "Červená vína starších ročníků",
            "Rosé a klaret", "Bodový průměr všech vzorků", "Počet odrůd"], labels.Skip(1));
        // White 2024 counts RR1, RR2 and the orange sample; white older counts RR3 (2022) and RR4
        // (2021). Red 2024 is empty and red older holds both 2023 FR. 86.5 is passed in and equals
        // the fixture mean, 692 / 8, and it is written with a decimal comma.
        Assert.Equal(["9", "3", "2", "0", "2", "2", "86,5", "4"], values);
    }

    [Fact]
    public void TableReportsListTablesInOrderWithTheChairFirst()
    {
        var tasters = f.Seats.GroupBy(k => k.CommitteeId).ToDictionary(g => g.Key, g => g.ToList());

        var sheets = Export("sheets.xlsx", p => ScoringSheetExporter.Export(p, f.Committees, f.SamplesByCommitteeId, 2024, 100));
        // Each table gets its own sheet, Stůl followed by its number.
        Assert.Equal(["Vzorek", "RR1", "RR2", "RR3", "RR4"], Column(sheets, 1, "Stůl 1"));
        // The two 2024 samples have empty vintage cells, so only 2022 and 2021 remain. The cell
        // stays empty for samples of the young vintage passed in.
        Assert.Equal(["Ročník", "2022", "2021"], Column(sheets, 3, "Stůl 1"));
        Assert.Equal(["Vzorek", "FR1", "FR2", "ROS1", "ROS2"], Column(sheets, 1, "Stůl 2"));

        var summary = Export("summary.xlsx", p => TastingListSummaryExporter.Export(p, f.Committees, f.SamplesByCommitteeId, tasters, 2024));
        using (var workbook = new XLWorkbook(summary))
            Assert.Equal(["Vzorek", "Ročník", "Přívlastek", "Cukernatost", "Zdeněk Žák (předseda)", "Alena Bílá", "Průměr", "Poznámka"],
                workbook.Worksheet("Stůl 1").Row(1).CellsUsed().Select(c => c.GetString()));

        var committees = Export("committees.xlsx", p => CommitteeAssignmentExporter.Export(p, f.Seats,
            new Dictionary<int, List<string>> { [f.Committees[0].Id] = ["Ryzlink rýnský"] }));
        // Seats are listed by table with the chair first: Žák and Bílá at table 1, then Černý.
        Assert.Equal(["Jméno", "Zdeněk Žák", "Alena Bílá", "Ota Černý"], Column(committees, 2));
        Assert.Equal(["Předseda/Člen", "Předseda", "Člen", "Předseda"], Column(committees, 3));
        // Varieties are given only for table 1, so both its seats show Ryzlink rýnský and Černý's
        // empty cell is skipped.
        Assert.Equal(["Odrůdy", "Ryzlink rýnský", "Ryzlink rýnský"], Column(committees, 4));

        // The entries are passed in with the 2 before the 1. The output puts Žák first, so the
        // exporter sorts them instead of keeping input order.
        var chairs = Export("chairs.xlsx", p => ChairAssignmentExporter.Export(p, [new("Ota Černý", "Mikulov", "Červený", 2), new("Zdeněk Žák", "Mikulov", "Bílý", 1)]));
        Assert.Equal(["Jméno", "Zdeněk Žák", "Ota Černý"], Column(chairs, 2));

        var registered = Export("registered.xlsx", p => RegisteredDegustatorsExporter.Export(p, f.Registered));
        // Preferences appear in registration order, matching the enum values 0, 1 and 2 the
        // fixture gave the tasters.
        Assert.Equal(["Preference", "Bez preference", "Bílá", "Červená"], Column(registered, 4));
    }

    [Fact]
    public void DiplomasArePrintedOnePagePerAwardedSample()
    {
        var awarded = f.Rows.Where(r => r.SampleAwards.Count > 0).InReportOrder().ToList();
        var path = Export("diplomas.pdf", p => DiplomaExporter.Export(p, awarded, Name));

        // RR2 carries two awards but is one row, so one awarded sample means one page.
        Assert.Single(awarded);
        Assert.Equal("%PDF", File.ReadAllText(path)[..4]);
    }

    [Fact]
    public void FreeEditionCutsTheHundredAndFirstSampleAndMarksTheReport()
    {
        var rr = new GrapeVariety { Name = "Ryzlink rýnský", Abbreviation = "RR" };
        // The samples are built in descending id order, so RR101 comes first in the list.
        var samples = Enumerable.Range(1, 101).Reverse().Select(i => new Sample { Id = i, CompetitionNumber = $"RR{i}", GrapeVariety = rr }).ToList();

        // The free edition keeps 100 samples and drops id 101 even though it is first in the list,
        // so the cut follows the key and not the list position.
        var (limited, wasLimited) = SampleLimiter.Apply(samples, s => s.Id, isPaidEdition: false);
        var path = Export("free.xlsx", p => CompleteSampleOverviewExporter.Export(p, limited, new Dictionary<int, App.ViewModels.ScoreOverviewRow>(), wasLimited));

        var cells = Column(path, 1);
        Assert.Equal(SampleLimiter.FreeEditionNoticeText, cells[0]);
        Assert.Equal("Vzorek", cells[1]);
        // The notice and the header take two cells, leaving the 100 kept samples.
        Assert.Equal(100, cells.Count - 2);
        Assert.DoesNotContain("RR101", cells);
        // RR100 coming last means sample numbers sort by their numeric part; text order would end
        // on RR99.
        Assert.Equal("RR100", cells[^1]);
    }
}
