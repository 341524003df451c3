/*
 * Maps the wine-competition entities to Entity Framework Core, exposing each as a DbSet built on
 * demand through Set<T>() and shaping the schema in OnModelCreating. The model adds composite
 * unique indexes, database-side defaults for the Organizer label settings, and fixed seed rows for
 * residual sugar levels and wine types, which migrations insert with explicit keys.
 */
using Microsoft.EntityFrameworkCore;
using WineScore.Data.Entities;

namespace WineScore.Data;

public class WineScoreDbContext : DbContext
{
    /// <summary>
    /// The provider and connection come in through the options, as WineScoreDbContextFactory
    /// supplies them for design-time tools.
    /// </summary>
    public WineScoreDbContext(DbContextOptions<WineScoreDbContext> options) : base(options) { }

    public DbSet<ExhibitionYear> ExhibitionYears => Set<ExhibitionYear>();
    public DbSet<Winemaker> Winemakers => Set<Winemaker>();
    public DbSet<Municipality> Municipalities => Set<Municipality>();
    public DbSet<Note> Notes => Set<Note>();
    public DbSet<GrapeVariety> GrapeVarieties => Set<GrapeVariety>();
    public DbSet<WineType> WineTypes => Set<WineType>();
    public DbSet<WinePredicate> WinePredicates => Set<WinePredicate>();
    public DbSet<ResidualSugar> ResidualSugars => Set<ResidualSugar>();
    public DbSet<Sample> Samples => Set<Sample>();
    public DbSet<Committee> Committees => Set<Committee>();
    public DbSet<Degustator> Degustators => Set<Degustator>();
    public DbSet<KomiseDegustator> KomiseDegustators => Set<KomiseDegustator>();
    public DbSet<ExhibitionYearDegustator> ExhibitionYearDegustators => Set<ExhibitionYearDegustator>();
    public DbSet<Score> Scores => Set<Score>();
    public DbSet<MedalSetting> MedalSettings => Set<MedalSetting>();
    public DbSet<Award> Awards => Set<Award>();
    public DbSet<Organizer> Organizers => Set<Organizer>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // A competition number can appear only once within an exhibition year, so saving a second
        // sample with the same pair fails in the database.
        modelBuilder.Entity<Sample>().HasIndex(s => new { s.ExhibitionYearId, s.CompetitionNumber }).IsUnique();
        // A degustator can be linked to a given committee at most once.
        modelBuilder.Entity<KomiseDegustator>().HasIndex(k => new { k.CommitteeId, k.DegustatorId }).IsUnique();
        modelBuilder.Entity<ExhibitionYearDegustator>().HasIndex(e => new { e.ExhibitionYearId, e.DegustatorId }).IsUnique();
        // Each committee can hold at most one score per sample, so the database rejects a second
        // row for the same pair.
        modelBuilder.Entity<Score>().HasIndex(s => new { s.SampleId, s.CommitteeId }).IsUnique();

        // Raw SQL inserts an organizer with only Name, IsRegistered and LicenseCode, so the label
        // settings get the same defaults in the database as in Organizer.
        modelBuilder.Entity<Organizer>(o =>
        {
            o.Property(x => x.LastLabelCopyCount).HasDefaultValue(1);
            o.Property(x => x.UseLabelPrinter).HasDefaultValue(false);
            o.Property(x => x.SingleLabelOffsetTopMm).HasDefaultValue(90f);
            o.Property(x => x.SingleLabelOffsetLeftMm).HasDefaultValue(150f);
            o.Property(x => x.SingleLabelFontSize).HasDefaultValue(48);
        });

        // Seed rows carry fixed Ids so migrations can insert and compare them, and changing an Id
        // or Name yields a migration that alters that row; SortOrder 1 to 4 sets display order.
        modelBuilder.Entity<ResidualSugar>().HasData(
            new ResidualSugar { Id = 1, Name = "Suché", SortOrder = 1 },
            new ResidualSugar { Id = 2, Name = "Polosuché", SortOrder = 2 },
            new ResidualSugar { Id = 3, Name = "Polosladké", SortOrder = 3 },
            new ResidualSugar { Id = 4, Name = "Sladké", SortOrder = 4 }
        );

        modelBuilder.Entity<WineType>().HasData(
            new WineType { Id = 1, Name = "Bílé" },
            new WineType { Id = 2, Name = "Červené" },
            new WineType { Id = 3, Name = "Rosé" },
            new WineType { Id = 4, Name = "Klaret" },
            new WineType { Id = 5, Name = "Oranžové" }
        );
    }
}
