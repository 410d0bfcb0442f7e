/*
 * Adds four tables that store a provider choice per library and matches and overrides per series.
 * Each table has an autoincrement Id, and a unique index limits it to one row per library or per
 * series. Up creates all four tables before their indexes; Down drops the tables in reverse
 * creation order, and their indexes go with them. No foreign keys are declared, so LibraryId,
 * KavitaSeriesId, VolumeId and the user id columns are plain integers that the database does not
 * check.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261214109000_AddComicMetadataSources")]
    public partial class AddComicMetadataSources : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Provider is stored as an INTEGER. UpdatedAtUtc and UpdatedByUserId are nullable, so
            // a row can exist without a recorded time or editor.
            migrationBuilder.CreateTable(
                name: "LibraryProviderSelections",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LibraryId = table.Column<int>(type: "INTEGER", nullable: false),
                    Provider = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryProviderSelections", x => x.Id);
                });

            // VolumeId and MatchMethod are nullable, so a match row can exist without naming a
            // volume. MatchTier and AgreeingIssues are required integers, and SpansMultipleVolumes
            // is a bool stored as INTEGER 0 or 1.
            migrationBuilder.CreateTable(
                name: "CvDumpSeriesMatches",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    KavitaSeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    VolumeId = table.Column<int>(type: "INTEGER", nullable: true),
                    MatchTier = table.Column<int>(type: "INTEGER", nullable: false),
                    MatchMethod = table.Column<string>(type: "TEXT", nullable: true),
                    AgreeingIssues = table.Column<int>(type: "INTEGER", nullable: false),
                    SpansMultipleVolumes = table.Column<bool>(type: "INTEGER", nullable: false),
                    MatchedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CvDumpSeriesMatches", x => x.Id);
                });

            // Unlike the match table, both timestamps here are required. VolumeId is nullable, so
            // an override row can hold NULL as its volume.
            migrationBuilder.CreateTable(
                name: "CvDumpSeriesOverrides",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    KavitaSeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    VolumeId = table.Column<int>(type: "INTEGER", nullable: true),
                    OverrideByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CvDumpSeriesOverrides", x => x.Id);
                });

            // ComicsOrgSeriesId is nullable, so an override row may store no series id at all.
            // Both timestamps are required.
            migrationBuilder.CreateTable(
                name: "SeriesComicsOrgOverrides",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    KavitaSeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    ComicsOrgSeriesId = table.Column<int>(type: "INTEGER", nullable: true),
                    OverrideByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SeriesComicsOrgOverrides", x => x.Id);
                });

            // Allows one match row per series. Recording a new match for a series that already has
            // one means updating that row, because a second insert fails the unique check.
            migrationBuilder.CreateIndex(
                name: "IX_CvDumpSeriesMatches_KavitaSeriesId",
                table: "CvDumpSeriesMatches",
                column: "KavitaSeriesId",
                unique: true);

            // Allows one override per series, separate from the match table's row for the same
            // series.
            migrationBuilder.CreateIndex(
                name: "IX_CvDumpSeriesOverrides_KavitaSeriesId",
                table: "CvDumpSeriesOverrides",
                column: "KavitaSeriesId",
                unique: true);

            // A library can have at most one provider selection.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryProviderSelections_LibraryId",
                table: "LibraryProviderSelections",
                column: "LibraryId",
                unique: true);

            // Applies the same one-row-per-series rule as the other override table.
            migrationBuilder.CreateIndex(
                name: "IX_SeriesComicsOrgOverrides_KavitaSeriesId",
                table: "SeriesComicsOrgOverrides",
                column: "KavitaSeriesId",
                unique: true);
        }

        /// <summary>
        /// Reverses Up and discards every stored selection, match and override.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "SeriesComicsOrgOverrides");

            migrationBuilder.DropTable(
                name: "CvDumpSeriesOverrides");

            migrationBuilder.DropTable(
                name: "CvDumpSeriesMatches");

            migrationBuilder.DropTable(
                name: "LibraryProviderSelections");
        }
    }
}
