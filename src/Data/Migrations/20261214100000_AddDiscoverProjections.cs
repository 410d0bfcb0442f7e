/*
 * Creates two empty tables for Discover data. DiscoverSeriesProjections holds rows of series
 * ratings, years, popularity and status figures. DiscoverProjectionStates records the versions,
 * signature, counts and timing of a build. Neither table has a foreign key, and none of the
 * indexes shown here ties a projection row to the state row or to other tables. Down drops both
 * tables, discarding all stored projection data.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261214100000_AddDiscoverProjections")]
    public partial class AddDiscoverProjections : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // KavitaSeriesId has no unique index here, so the schema itself allows more than one
            // row for the same series.
            migrationBuilder.CreateTable(
                name: "DiscoverSeriesProjections",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    KavitaSeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    LibraryId = table.Column<int>(type: "INTEGER", nullable: false),
                    MangaBakaSeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    Rating = table.Column<double>(type: "REAL", nullable: true),
                    DisplayedRating = table.Column<int>(type: "INTEGER", nullable: true),
                    Year = table.Column<int>(type: "INTEGER", nullable: true),
                    PopularityRank = table.Column<int>(type: "INTEGER", nullable: true),
                    ContentRating = table.Column<string>(type: "TEXT", nullable: true),
                    HasAnime = table.Column<bool>(type: "INTEGER", nullable: false),
                    MatchSource = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: true),
                    PublishedStartYear = table.Column<int>(type: "INTEGER", nullable: true),
                    PublicationSpanYears = table.Column<int>(type: "INTEGER", nullable: true),
                    PopularityMomentum = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // Rating is a nullable REAL, and DisplayedRating is a separate nullable
                    // INTEGER. Besides Id, KavitaSeriesId and LibraryId, the only required fields
                    // are MangaBakaSeriesId, HasAnime and MatchSource.
                    table.PrimaryKey("PK_DiscoverSeriesProjections", x => x.Id);
                });

            // The version, signature, BuiltAtUtc and LastBuildSeconds columns are nullable. The
            // three counts, PopularityTypesJson and ProjectionFormatVersion are required, so any
            // insert must supply them.
            migrationBuilder.CreateTable(
                name: "DiscoverProjectionStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MangaBakaDatabaseVersion = table.Column<string>(type: "TEXT", nullable: true),
                    KavitaSignature = table.Column<string>(type: "TEXT", nullable: true),
                    PopularityDatabaseVersion = table.Column<string>(type: "TEXT", nullable: true),
                    BuiltAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SeriesCount = table.Column<int>(type: "INTEGER", nullable: false),
                    RatedSeriesCount = table.Column<int>(type: "INTEGER", nullable: false),
                    PopularityShelfCount = table.Column<int>(type: "INTEGER", nullable: false),
                    LastBuildSeconds = table.Column<double>(type: "REAL", nullable: true),
                    PopularityTypesJson = table.Column<string>(type: "TEXT", nullable: false),
                    ProjectionFormatVersion = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DiscoverProjectionStates", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Neither table references the other, so the drop order carries no constraint.
            migrationBuilder.DropTable(
                name: "DiscoverProjectionStates");

            migrationBuilder.DropTable(
                name: "DiscoverSeriesProjections");
        }
    }
}
