/*
 * Tests domain rules of the data layer: competition numbers assigned separately per year and grape
 * variety, medal suggestion from point bands, and the order samples are shown in within a
 * committee. Only the numbering test uses a database; the others run on objects in memory.
 */
using WineScore.Data.Domain;
using WineScore.Data.Entities;

namespace WineScore.Tests;

public class DataDomainTests
{
    [Fact]
    public async Task AssignAsyncNumbersEachYearAndVarietyPoolOnItsOwn()
    {
        using var testDb = new TestDb();
        await using var db = testDb.CreateDbContext();
        var year1 = new ExhibitionYear { Name = "2025" };
        var year2 = new ExhibitionYear { Name = "2026" };
        // CH is a prefix of CHDB, so numbering must keep the two varieties apart.
        var chardonnay = new GrapeVariety { Name = "Chardonnay", Abbreviation = "CH", WineTypeId = 1 };
        var chardonnayBarrique = new GrapeVariety { Name = "Chardonnay barrique", Abbreviation = "CHDB", WineTypeId = 1 };
        var winemaker = new Winemaker { Name = "Jan Novák" };
        var predicate = new WinePredicate { Name = "-" };
        Sample NewSample(ExhibitionYear year, GrapeVariety variety, string number = "") => new()
        {
            ExhibitionYear = year, GrapeVariety = variety, Winemaker = winemaker, WinePredicate = predicate,
            ResidualSugarId = 1, WineVintage = 2024, CompetitionNumber = number,
        };
        // In the first year CH already has 3 and 12, so the next number is 13: the highest plus
        // one, not the count plus one. The other year's CH70 and the barrique CHDB40 must not
        // affect it.
        db.Samples.AddRange(NewSample(year1, chardonnay, "CH3"), NewSample(year1, chardonnay, "CH12"),
            NewSample(year1, chardonnayBarrique, "CHDB40"), NewSample(year2, chardonnay, "CH70"));
        await db.SaveChangesAsync();

        var next = NewSample(year1, chardonnay);
        // The assigner is given the foreign key ids, set here by hand because the new sample is
        // not saved.
        next.ExhibitionYearId = year1.Id;
        next.GrapeVarietyId = chardonnay.Id;
        await CompetitionNumberAssigner.AssignAsync(db, next);
        Assert.Equal("CH13", next.CompetitionNumber);

        var firstBarriqueOfYear2 = new Sample { ExhibitionYearId = year2.Id, GrapeVarietyId = chardonnayBarrique.Id };
        await CompetitionNumberAssigner.AssignAsync(db, firstBarriqueOfYear2);
        // The second year has no barrique sample yet, so numbering starts at 1 despite CHDB40 in
        // the first year.
        Assert.Equal("CHDB1", firstBarriqueOfYear2.CompetitionNumber);

        // An unknown variety id makes AssignAsync throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            CompetitionNumberAssigner.AssignAsync(db, new Sample { ExhibitionYearId = year1.Id, GrapeVarietyId = 999 }));
        // A longer abbreviation's numbers and unparsable suffixes do not count.
        Assert.Equal("CH6", CompetitionNumberAssigner.BuildNext("CH", ["CHDB9", "CH5", "ch7", "CHx", "CH"]));
    }

    [Fact]
    public void MedalSuggestionMatchesInclusiveWholePointBands()
    {
        MedalSetting silver = new() { Name = "Stříbrná", PointsFrom = 80, PointsTo = 85 };
        MedalSetting gold = new() { Name = "Zlatá", PointsFrom = 86, PointsTo = 90 };

        Assert.Same(silver, MedalSuggestion.Suggest(80m, [silver, gold]));
        Assert.Same(silver, MedalSuggestion.Suggest(85m, [silver, gold]));
        Assert.Same(gold, MedalSuggestion.Suggest(86m, [silver, gold]));
        // Bands are inclusive whole points with no rounding, so 85.5 falls in the gap between them
        // and gets no medal.
        Assert.Null(MedalSuggestion.Suggest(85.5m, [silver, gold]));
        Assert.Null(MedalSuggestion.Suggest(79.9m, [silver, gold]));
    }

    [Fact]
    public void DisplayOrderIsVarietyThenNewestVintageThenSequence()
    {
        Assert.Equal(13, SampleDisplayOrder.ParseSequenceNumber("CHDB13"));
        // A number is read only from letters followed by digits. Mixed text, a value too large for
        // int and empty text all give 0.
        Assert.Equal(0, SampleDisplayOrder.ParseSequenceNumber("A1B2"));
        Assert.Equal(0, SampleDisplayOrder.ParseSequenceNumber("RR99999999999"));
        Assert.Equal(0, SampleDisplayOrder.ParseSequenceNumber(""));

        var rr = new GrapeVariety { Abbreviation = "RR" };
        var mt = new GrapeVariety { Abbreviation = "MT" };
        Sample S(GrapeVariety? v, int vintage, string number) => new() { GrapeVariety = v!, WineVintage = vintage, CompetitionNumber = number };
        var samples = new[] { S(rr, 2023, "RR2"), S(mt, 2022, "MT10"), S(rr, 2024, "RR10"), S(mt, 2022, "MT9"), S(null, 2020, "X1") };

        // The sample with no variety sorts first, then MT before RR. MT9 comes before MT10 by
        // numeric sequence rather than string order, and RR's newer vintage puts RR10 ahead of
        // RR2.
        Assert.Equal(["X1", "MT9", "MT10", "RR10", "RR2"], samples.InCommitteeDisplayOrder().Select(s => s.CompetitionNumber));
    }
}
