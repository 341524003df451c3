/*
 * Builds one small competition in a migrated temporary database for the report tests. The first
 * context writes the lookups, winemakers, tables, samples, scores, medal bands, awards and seated
 * tasters. It saves in stages so that later rows can refer to generated ids. A second, fresh
 * context then reads everything back into the public lists with the same includes the main window
 * uses, so reports get entities loaded the way the program loads them. Dispose deletes the whole
 * database folder.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using WineScore.App.ViewModels;
using WineScore.Data.Domain;
using WineScore.Data.Entities;

namespace WineScore.Tests;

/// <summary>
/// A small competition in a migrated database: three varieties, three winemakers, two tables with
/// seated tasters, scores, medal bands and awards, loaded back the way the main window loads them.
/// </summary>
public sealed class ReportFixture : IDisposable
{
    /// <summary>
    /// QuestPDF needs a license type set before it will generate a document, and a module
    /// initializer sets it once for the whole test assembly before any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void UseQuestPdfCommunityLicense() => QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

    /// <summary>
    /// The fixture owns this database and deletes its folder in Dispose, together with every file
    /// that NewPath placed there.
    /// </summary>
    private readonly TestDb _db = new();
    public string Folder => _db.Folder;
    public ExhibitionYear Year { get; }
    public List<Sample> Samples { get; }
    public List<Committee> Committees { get; }
    public List<ScoreOverviewRow> Rows { get; }
    /// <summary>
    /// This is rebuilt on every access. ToDictionary throws on a repeated SampleId, so it depends
    /// on the fixture adding exactly one score per sample.
    /// </summary>
    public Dictionary<int, ScoreOverviewRow> ScoresBySampleId => Rows.ToDictionary(r => r.Score.SampleId);
    /// <summary>
    /// Every fixture sample is given a committee, so CommitteeId!.Value never meets a null here.
    /// </summary>
    public Dictionary<int, List<Sample>> SamplesByCommitteeId => Samples.GroupBy(s => s.CommitteeId!.Value).ToDictionary(g => g.Key, g => g.ToList());
    public List<KomiseDegustator> Seats { get; }
    public List<Degustator> Registered { get; }

    public ReportFixture()
    {
        using (var db = _db.CreateDbContext())
        {
            var year = new ExhibitionYear { Name = "Výstava vín 2025", YoungWineVintageThreshold = 2024, VarietyWinnerMinSampleCount = 2, CollectionMinSampleCount = 2 };
            var rr = new GrapeVariety { Name = "Ryzlink rýnský", Abbreviation = "RR", WineTypeId = 1 };
            var fr = new GrapeVariety { Name = "Frankovka", Abbreviation = "FR", WineTypeId = 2 };
            var ros = new GrapeVariety { Name = "Rosé", Abbreviation = "ROS", WineTypeId = 3 };
            var mikulov = new Municipality { Name = "Mikulov" };
            var valtice = new Municipality { Name = "Valtice" };
            var novak = new Winemaker { Name = "Jan Novák", Municipality = mikulov };
            var mala = new Winemaker { Name = "Eva Malá", Municipality = valtice };
            var svoboda = new Winemaker { Name = "Petr Svoboda", Municipality = mikulov };
            var table1 = new Committee { ExhibitionYear = year, CommitteeNumber = 1 };
            var table2 = new Committee { ExhibitionYear = year, CommitteeNumber = 2 };
            var predicate = new WinePredicate { Name = "-" };
            // Saving here gives the year, winemakers, varieties, committees and predicate their
            // ids, which the samples below refer to by id instead of through navigations.
            db.AddRange(year, rr, fr, ros, novak, mala, svoboda, table1, table2, predicate);
            db.SaveChanges();

            (Winemaker, GrapeVariety, int, Committee, decimal)[] entries =
            [
                (novak, rr, 2024, table1, 88), (mala, rr, 2024, table1, 91), (svoboda, rr, 2022, table1, 85), (novak, rr, 2021, table1, 90),
                (mala, fr, 2023, table2, 87), (svoboda, fr, 2023, table2, 87), (novak, ros, 2024, table2, 80), (mala, ros, 2024, table2, 84),
            ];
            foreach (var (winemaker, variety, vintage, table, points) in entries)
            {
                var sample = new Sample
                {
                    ExhibitionYearId = year.Id, WinemakerId = winemaker.Id, GrapeVarietyId = variety.Id, WineVintage = vintage,
                    WinePredicateId = predicate.Id, ResidualSugarId = 1, CommitteeId = table.Id,
                };
                // Each sample is saved before the next one gets its number. The tests expect the
                // numbers to follow this entry order within a variety: Novák's 2024 Ryzlink gets
                // RR1, Malá's gets RR2, then RR3 and RR4.
                CompetitionNumberAssigner.AssignAsync(db, sample).GetAwaiter().GetResult();
                db.Samples.Add(sample);
                // The score is linked through the Sample navigation, so its SampleId is filled in
                // when both are saved together.
                db.Scores.Add(new Score { Sample = sample, CommitteeId = table.Id, Points = points });
                db.SaveChanges();
            }

            // The bands are 90-100 gold and 85-89 silver. So 91 and 90 suggest Zlatá, 88 to 85
            // suggest Stříbrná, and 84 and 80 fall in no band, which leaves SuggestedMedalName
            // null.
            var gold = new MedalSetting { ExhibitionYearId = year.Id, Name = "Zlatá", PointsFrom = 90, PointsTo = 100 };
            db.MedalSettings.AddRange(gold, new MedalSetting { ExhibitionYearId = year.Id, Name = "Stříbrná", PointsFrom = 85, PointsTo = 89 });
            // 91 is the only score of 91, Malá's 2024 Ryzlink (RR2), so Single finds one row. That
            // sample gets both a medal and a champion award and is the only awarded sample.
            var best = db.Scores.Single(s => s.Points == 91).SampleId;
            db.Awards.AddRange(new Award { SampleId = best, Type = AwardType.Medal, MedalSetting = gold }, new Award { SampleId = best, Type = AwardType.Champion });

            string[] names = ["Zdeněk Žák", "Alena Bílá", "Ota Černý"];
            for (var i = 0; i < names.Length; i++)
            {
                // The cast turns 0, 1 and 2 into the first three TasterPreference values, which
                // the registered-tasters report shows as Bez preference, Bílá and Červená.
                var taster = new Degustator { Name = names[i], Municipality = mikulov, Preference = (TasterPreference)i };
                db.ExhibitionYearDegustators.Add(new ExhibitionYearDegustator { ExhibitionYear = year, Degustator = taster });
                // The first two tasters sit at table 1, Žák as chair and Bílá as member. The
                // third, Černý, chairs table 2 alone.
                db.KomiseDegustators.Add(new KomiseDegustator { Committee = i < 2 ? table1 : table2, Degustator = taster, Role = i == 1 ? CommitteeRole.Member : CommitteeRole.Chairperson });
            }
            db.SaveChanges();
        }

        // The same includes as MainViewModel: samples with committees, score rows with awards.
        using (var db = _db.CreateDbContext())
        {
            // The fixture writes exactly one exhibition year, so Single cannot fail on it.
            Year = db.ExhibitionYears.Single();
            Samples = db.Samples.Include(s => s.Winemaker).ThenInclude(w => w.Municipality).Include(s => s.GrapeVariety).ThenInclude(g => g!.WineType)
                .Include(s => s.WinePredicate).Include(s => s.ResidualSugar).OrderBy(s => s.Id).ToList();
            Committees = db.Committees.OrderBy(c => c.CommitteeNumber).ToList();
            var medals = db.MedalSettings.ToList();
            var awards = db.Awards.Include(a => a.MedalSetting).ToList();
            // The projection uses the in-memory award and medal lists and calls MedalSuggestion,
            // so it runs after AsEnumerable. The descending sort by points also runs in memory.
            Rows = db.Scores.Include(s => s.Sample).ThenInclude(s => s.Winemaker).ThenInclude(w => w.Municipality)
                .Include(s => s.Sample).ThenInclude(s => s.GrapeVariety).Include(s => s.Sample).ThenInclude(s => s.WinePredicate)
                .AsEnumerable().OrderByDescending(s => s.Points)
                .Select(s => new ScoreOverviewRow { Score = s, SampleAwards = awards.Where(a => a.SampleId == s.SampleId).ToList(), SuggestedMedalName = MedalSuggestion.Suggest(s.Points, medals)?.Name })
                .ToList();
            Seats = db.KomiseDegustators.Include(k => k.Committee).Include(k => k.Degustator).ThenInclude(d => d.Municipality).ToList();
            // RegistrationOrder is set only on these loaded objects, never saved: 1, 2, 3 in id
            // order, the order the tasters were added.
            Registered = db.Degustators.Include(d => d.Municipality).OrderBy(d => d.Id).ToList();
            for (var i = 0; i < Registered.Count; i++)
                Registered[i].RegistrationOrder = i + 1;
        }
    }

    /// <summary>
    /// Export files go into the database's temp folder, so Dispose removes them as well.
    /// </summary>
    public string NewPath(string name) => Path.Combine(Folder, name);

    public void Dispose() => _db.Dispose();
}
