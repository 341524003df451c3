/*
 * Creates the SQLite schema for the exhibition data and seeds two lookup tables. Up first creates
 * the tables that reference nothing: exhibition years, municipalities, notes and the lookups. It
 * then creates the tables that point at them, ending with samples and the awards and scores that
 * hang off samples, so every foreign key names a table that already exists. Indexes are added
 * after all tables and seed rows. Down drops each table only after every table that references it
 * is gone, reversing that dependency order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WineScore.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This is the root of the per-year data: committees, medal settings, registrations and
            // samples all cascade from a row here. Deleting a year therefore also removes, through
            // samples, their awards and scores. Date is stored as TEXT and the bool as INTEGER,
            // the SQLite types EF Core maps these to. CollectionMinSampleCount is the only
            // nullable setting, so a year may leave it unset.
            migrationBuilder.CreateTable(
                name: "ExhibitionYears",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Year = table.Column<int>(type: "INTEGER", nullable: false),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PointsMin = table.Column<int>(type: "INTEGER", nullable: false),
                    PointsMax = table.Column<int>(type: "INTEGER", nullable: false),
                    VarietyWinnerMinSampleCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CollectionMinSampleCount = table.Column<int>(type: "INTEGER", nullable: true),
                    IgnoreVintageForVarietyWinner = table.Column<bool>(type: "INTEGER", nullable: false),
                    YoungWineVintageThreshold = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Like every Id in this schema, the key carries the Sqlite:Autoincrement
                    // annotation, so the ids of deleted rows are not handed out again.
                    table.PrimaryKey("PK_ExhibitionYears", x => x.Id);
                });

            // Degustators, organizers and winemakers all point here, and none of those links sets
            // a delete action. A municipality still referenced by any of them cannot be deleted
            // until those references are cleared.
            migrationBuilder.CreateTable(
                name: "Municipalities",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    PostalCode = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Municipalities", x => x.Id);
                });

            // This table stands alone: it has no foreign keys, and no other table references it.
            migrationBuilder.CreateTable(
                name: "Notes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Text = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Notes", x => x.Id);
                });

            // SortOrder gives the display order independently of Id. The four rows are seeded
            // further down.
            migrationBuilder.CreateTable(
                name: "ResidualSugars",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResidualSugars", x => x.Id);
                });

            // Samples require a predicate, but unlike residual sugars and wine types this lookup
            // gets no seed rows here. Samples can only be entered after predicates exist.
            migrationBuilder.CreateTable(
                name: "WinePredicates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WinePredicates", x => x.Id);
                });

            // This is the parent of grape varieties; its five rows are seeded further down.
            migrationBuilder.CreateTable(
                name: "WineTypes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WineTypes", x => x.Id);
                });

            // ManualColor is a nullable int, so a committee may have no manual colour set.
            // CommitteeNumber is a plain required integer.
            migrationBuilder.CreateTable(
                name: "Committees",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExhibitionYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    CommitteeNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    ManualColor = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Committees", x => x.Id);
                    // Cascade: deleting a year deletes its committees. In turn, the committee's
                    // seats in KomiseDegustators and its scores cascade from here.
                    table.ForeignKey(
                        name: "FK_Committees_ExhibitionYears_ExhibitionYearId",
                        column: x => x.ExhibitionYearId,
                        principalTable: "ExhibitionYears",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row is a points band for one year, from PointsFrom to PointsTo, held as whole
            // numbers, while Scores.Points is a decimal.
            migrationBuilder.CreateTable(
                name: "MedalSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExhibitionYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    PointsFrom = table.Column<int>(type: "INTEGER", nullable: false),
                    PointsTo = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MedalSettings", x => x.Id);
                    // Cascade: a year's medal bands go with the year. Awards that point at a band
                    // are not cascaded from it.
                    table.ForeignKey(
                        name: "FK_MedalSettings_ExhibitionYears_ExhibitionYearId",
                        column: x => x.ExhibitionYearId,
                        principalTable: "ExhibitionYears",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Degustators are not tied to a year. Their registration for a year lives in
            // ExhibitionYearDegustators and their committee seats in KomiseDegustators, both of
            // which cascade from this table.
            migrationBuilder.CreateTable(
                name: "Degustators",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    ExperienceLevel = table.Column<int>(type: "INTEGER", nullable: false),
                    MunicipalityId = table.Column<int>(type: "INTEGER", nullable: true),
                    Preference = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Degustators", x => x.Id);
                    // No onDelete is given, so the migration uses no action. The municipality link
                    // stays optional but blocks deleting a municipality still in use.
                    table.ForeignKey(
                        name: "FK_Degustators_Municipalities_MunicipalityId",
                        column: x => x.MunicipalityId,
                        principalTable: "Municipalities",
                        principalColumn: "Id");
                });

            // Inserts that leave out the label columns get the defaults declared here: one label
            // copy, no label printer, offsets of 90 and 150 mm and font size 48. Printer height,
            // width and preset name are nullable, so an unset printer size stays null.
            migrationBuilder.CreateTable(
                name: "Organizers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    MunicipalityId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsRegistered = table.Column<bool>(type: "INTEGER", nullable: false),
                    LicenseCode = table.Column<string>(type: "TEXT", nullable: true),
                    LicenseMunicipalityText = table.Column<string>(type: "TEXT", nullable: true),
                    LastLabelCopyCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    UseLabelPrinter = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    LabelPrinterName = table.Column<string>(type: "TEXT", nullable: true),
                    LabelPrinterHeightMm = table.Column<float>(type: "REAL", nullable: true),
                    LabelPrinterWidthMm = table.Column<float>(type: "REAL", nullable: true),
                    LabelPrinterSizePresetName = table.Column<string>(type: "TEXT", nullable: true),
                    SingleLabelOffsetTopMm = table.Column<float>(type: "REAL", nullable: false, defaultValue: 90f),
                    SingleLabelOffsetLeftMm = table.Column<float>(type: "REAL", nullable: false, defaultValue: 150f),
                    SingleLabelFontSize = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 48)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Organizers", x => x.Id);
                    // No delete action, like the other municipality links.
                    table.ForeignKey(
                        name: "FK_Organizers_Municipalities_MunicipalityId",
                        column: x => x.MunicipalityId,
                        principalTable: "Municipalities",
                        principalColumn: "Id");
                });

            // Only Name is required; the address and contact fields are nullable.
            migrationBuilder.CreateTable(
                name: "Winemakers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    MunicipalityId = table.Column<int>(type: "INTEGER", nullable: true),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Note = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Samples cascade from this key, so deleting a winemaker deletes all of their
                    // samples in every year.
                    table.PrimaryKey("PK_Winemakers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Winemakers_Municipalities_MunicipalityId",
                        column: x => x.MunicipalityId,
                        principalTable: "Municipalities",
                        principalColumn: "Id");
                });

            // Name and Abbreviation are both required. WineTypeId ties each variety to exactly one
            // wine type.
            migrationBuilder.CreateTable(
                name: "GrapeVarieties",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Abbreviation = table.Column<string>(type: "TEXT", nullable: false),
                    WineTypeId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GrapeVarieties", x => x.Id);
                    // Cascade from WineTypes: deleting a wine type deletes its varieties and,
                    // through the cascade from GrapeVarieties to Samples, every sample of those
                    // varieties.
                    table.ForeignKey(
                        name: "FK_GrapeVarieties_WineTypes_WineTypeId",
                        column: x => x.WineTypeId,
                        principalTable: "WineTypes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This join table links years and degustators and has its own Id. The unique index
            // further down stops the same degustator from being registered twice for one year.
            migrationBuilder.CreateTable(
                name: "ExhibitionYearDegustators",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExhibitionYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    DegustatorId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExhibitionYearDegustators", x => x.Id);
                    // Both links cascade, so a registration disappears when either its degustator
                    // or its year is deleted.
                    table.ForeignKey(
                        name: "FK_ExhibitionYearDegustators_Degustators_DegustatorId",
                        column: x => x.DegustatorId,
                        principalTable: "Degustators",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ExhibitionYearDegustators_ExhibitionYears_ExhibitionYearId",
                        column: x => x.ExhibitionYearId,
                        principalTable: "ExhibitionYears",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row seats a degustator in a committee, with Role stored as an integer. Both
            // links cascade, and the unique index further down allows only one seat per degustator
            // per committee.
            migrationBuilder.CreateTable(
                name: "KomiseDegustators",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CommitteeId = table.Column<int>(type: "INTEGER", nullable: false),
                    DegustatorId = table.Column<int>(type: "INTEGER", nullable: false),
                    Role = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_KomiseDegustators", x => x.Id);
                    table.ForeignKey(
                        name: "FK_KomiseDegustators_Committees_CommitteeId",
                        column: x => x.CommitteeId,
                        principalTable: "Committees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_KomiseDegustators_Degustators_DegustatorId",
                        column: x => x.DegustatorId,
                        principalTable: "Degustators",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each sample needs a year, winemaker, variety, predicate and residual sugar, and
            // every one of those links cascades. Deleting any of those parent rows deletes its
            // samples. CommitteeId is the only optional link, and SugarContent is a nullable
            // decimal stored as TEXT.
            migrationBuilder.CreateTable(
                name: "Samples",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExhibitionYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    WinemakerId = table.Column<int>(type: "INTEGER", nullable: false),
                    GrapeVarietyId = table.Column<int>(type: "INTEGER", nullable: false),
                    WineVintage = table.Column<int>(type: "INTEGER", nullable: false),
                    SugarContent = table.Column<decimal>(type: "TEXT", nullable: true),
                    WinePredicateId = table.Column<int>(type: "INTEGER", nullable: false),
                    ResidualSugarId = table.Column<int>(type: "INTEGER", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    CompetitionNumber = table.Column<string>(type: "TEXT", nullable: false),
                    CommitteeId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Samples", x => x.Id);
                    // No delete action on the committee link. A committee that still has samples
                    // assigned cannot be deleted on its own until their CommitteeId is cleared.
                    table.ForeignKey(
                        name: "FK_Samples_Committees_CommitteeId",
                        column: x => x.CommitteeId,
                        principalTable: "Committees",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Samples_ExhibitionYears_ExhibitionYearId",
                        column: x => x.ExhibitionYearId,
                        principalTable: "ExhibitionYears",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Samples_GrapeVarieties_GrapeVarietyId",
                        column: x => x.GrapeVarietyId,
                        principalTable: "GrapeVarieties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Samples_ResidualSugars_ResidualSugarId",
                        column: x => x.ResidualSugarId,
                        principalTable: "ResidualSugars",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Samples_WinePredicates_WinePredicateId",
                        column: x => x.WinePredicateId,
                        principalTable: "WinePredicates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Samples_Winemakers_WinemakerId",
                        column: x => x.WinemakerId,
                        principalTable: "Winemakers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Awards cascade from their sample, but MedalSettingId is optional and has no delete
            // action. Date and AwardedBy are required.
            migrationBuilder.CreateTable(
                name: "Awards",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SampleId = table.Column<int>(type: "INTEGER", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    MedalSettingId = table.Column<int>(type: "INTEGER", nullable: true),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AwardedBy = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Awards", x => x.Id);
                    // With no delete action, a medal band referenced by an award cannot be removed
                    // until the award's MedalSettingId is cleared or the award is deleted.
                    table.ForeignKey(
                        name: "FK_Awards_MedalSettings_MedalSettingId",
                        column: x => x.MedalSettingId,
                        principalTable: "MedalSettings",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Awards_Samples_SampleId",
                        column: x => x.SampleId,
                        principalTable: "Samples",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Points is a decimal stored as TEXT. A score points at both a sample and a committee
            // and cascades from either. The unique index further down allows one score per sample
            // per committee.
            migrationBuilder.CreateTable(
                name: "Scores",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SampleId = table.Column<int>(type: "INTEGER", nullable: false),
                    CommitteeId = table.Column<int>(type: "INTEGER", nullable: false),
                    Points = table.Column<decimal>(type: "TEXT", nullable: false),
                    EntryMethod = table.Column<int>(type: "INTEGER", nullable: false),
                    Timestamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EnteredBy = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Scores", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Scores_Committees_CommitteeId",
                        column: x => x.CommitteeId,
                        principalTable: "Committees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Scores_Samples_SampleId",
                        column: x => x.SampleId,
                        principalTable: "Samples",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seed rows use explicit ids 1 to 4, so residual sugar references can rely on them.
            // Because of autoincrement, the next inserted row gets id 5. The values array is
            // two-dimensional, one row per record in the order of the columns array; this is the
            // form that the CA1814 suppression at the top allows.
            migrationBuilder.InsertData(
                table: "ResidualSugars",
                columns: new[] { "Id", "Name", "SortOrder" },
                values: new object[,]
                {
                    { 1, "Suché", 1 },
                    { 2, "Polosuché", 2 },
                    { 3, "Polosladké", 3 },
                    { 4, "Sladké", 4 }
                });

            // Five wine types are seeded with ids 1 to 5, so the first type added later gets id 6.
            migrationBuilder.InsertData(
                table: "WineTypes",
                columns: new[] { "Id", "Name" },
                values: new object[,]
                {
                    { 1, "Bílé" },
                    { 2, "Červené" },
                    { 3, "Rosé" },
                    { 4, "Klaret" },
                    { 5, "Oranžové" }
                });

            // Each single-column index here backs a foreign key. It serves joins from the child
            // side and the reference checks the database makes when a parent row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Awards_MedalSettingId",
                table: "Awards",
                column: "MedalSettingId");

            migrationBuilder.CreateIndex(
                name: "IX_Awards_SampleId",
                table: "Awards",
                column: "SampleId");

            migrationBuilder.CreateIndex(
                name: "IX_Committees_ExhibitionYearId",
                table: "Committees",
                column: "ExhibitionYearId");

            migrationBuilder.CreateIndex(
                name: "IX_Degustators_MunicipalityId",
                table: "Degustators",
                column: "MunicipalityId");

            migrationBuilder.CreateIndex(
                name: "IX_ExhibitionYearDegustators_DegustatorId",
                table: "ExhibitionYearDegustators",
                column: "DegustatorId");

            // Unique pair: at most one registration per degustator per year, and a second insert
            // of the same pair fails. The leading ExhibitionYearId column also serves lookups by
            // year, so no separate index on it is created. DegustatorId, the second column, needs
            // the index created just above.
            migrationBuilder.CreateIndex(
                name: "IX_ExhibitionYearDegustators_ExhibitionYearId_DegustatorId",
                table: "ExhibitionYearDegustators",
                columns: new[] { "ExhibitionYearId", "DegustatorId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_GrapeVarieties_WineTypeId",
                table: "GrapeVarieties",
                column: "WineTypeId");

            // Unique pair: a degustator can hold only one seat in a committee, though they may sit
            // in several committees. The leading CommitteeId covers lookups by committee, while
            // DegustatorId gets its own index next.
            migrationBuilder.CreateIndex(
                name: "IX_KomiseDegustators_CommitteeId_DegustatorId",
                table: "KomiseDegustators",
                columns: new[] { "CommitteeId", "DegustatorId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_KomiseDegustators_DegustatorId",
                table: "KomiseDegustators",
                column: "DegustatorId");

            migrationBuilder.CreateIndex(
                name: "IX_MedalSettings_ExhibitionYearId",
                table: "MedalSettings",
                column: "ExhibitionYearId");

            migrationBuilder.CreateIndex(
                name: "IX_Organizers_MunicipalityId",
                table: "Organizers",
                column: "MunicipalityId");

            migrationBuilder.CreateIndex(
                name: "IX_Samples_CommitteeId",
                table: "Samples",
                column: "CommitteeId");

            // Competition numbers must be unique within a year but may repeat across years. For
            // example, the same number may be used once in each of two years, but inserting it
            // twice for one year fails. The leading column also covers filtering samples by year.
            migrationBuilder.CreateIndex(
                name: "IX_Samples_ExhibitionYearId_CompetitionNumber",
                table: "Samples",
                columns: new[] { "ExhibitionYearId", "CompetitionNumber" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Samples_GrapeVarietyId",
                table: "Samples",
                column: "GrapeVarietyId");

            migrationBuilder.CreateIndex(
                name: "IX_Samples_ResidualSugarId",
                table: "Samples",
                column: "ResidualSugarId");

            migrationBuilder.CreateIndex(
                name: "IX_Samples_WinemakerId",
                table: "Samples",
                column: "WinemakerId");

            migrationBuilder.CreateIndex(
                name: "IX_Samples_WinePredicateId",
                table: "Samples",
                column: "WinePredicateId");

            migrationBuilder.CreateIndex(
                name: "IX_Scores_CommitteeId",
                table: "Scores",
                column: "CommitteeId");

            // At most one score per sample per committee, so re-entering a score means updating
            // the row rather than inserting another. The leading SampleId covers lookups of a
            // sample's scores, while CommitteeId has its own index above.
            migrationBuilder.CreateIndex(
                name: "IX_Scores_SampleId_CommitteeId",
                table: "Scores",
                columns: new[] { "SampleId", "CommitteeId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Winemakers_MunicipalityId",
                table: "Winemakers",
                column: "MunicipalityId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables that no other table references go first: awards, the two join tables, notes,
            // organizers and scores.
            migrationBuilder.DropTable(
                name: "Awards");

            migrationBuilder.DropTable(
                name: "ExhibitionYearDegustators");

            migrationBuilder.DropTable(
                name: "KomiseDegustators");

            migrationBuilder.DropTable(
                name: "Notes");

            migrationBuilder.DropTable(
                name: "Organizers");

            migrationBuilder.DropTable(
                name: "Scores");

            // MedalSettings is dropped only after Awards, which referenced it.
            migrationBuilder.DropTable(
                name: "MedalSettings");

            // Degustators goes after both join tables that pointed at it.
            migrationBuilder.DropTable(
                name: "Degustators");

            // Samples goes after the awards and scores that referenced it, and Committees follows
            // once samples, seats and scores no longer point at it.
            migrationBuilder.DropTable(
                name: "Samples");

            migrationBuilder.DropTable(
                name: "Committees");

            // The sample lookups are dropped only after Samples is gone, and GrapeVarieties goes
            // before WineTypes.
            migrationBuilder.DropTable(
                name: "GrapeVarieties");

            migrationBuilder.DropTable(
                name: "ResidualSugars");

            migrationBuilder.DropTable(
                name: "WinePredicates");

            migrationBuilder.DropTable(
                name: "Winemakers");

            // ExhibitionYears goes after committees, medal settings, registrations and samples
            // have all been dropped.
            migrationBuilder.DropTable(
                name: "ExhibitionYears");

            migrationBuilder.DropTable(
                name: "WineTypes");

            // Municipalities is dropped last, after degustators, organizers and winemakers.
            migrationBuilder.DropTable(
                name: "Municipalities");
        }
    }
}
