/*
 * Creates a parent table of scan summaries and a child table of per-series rows, in which one
 * summary owns many items through ScanSummaryId. Each summary belongs to a UserId, carries a Token
 * that must be unique, and stores a Kind, a Title and two counts. Each item copies a series'
 * names, format, counts, reading-time figures, timestamps, cover and color strings, and several
 * external ids. Up builds the parent before the child so that the foreign key has a target, and
 * Down drops the two tables in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260427110000_AddScanSummariesAndAppBaseUrl")]
    public partial class AddScanSummariesAndAppBaseUrl : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Token is non-null TEXT, and the unique index below makes it distinct across all
            // summaries, so it can identify one summary on its own. ItemCount and TotalNewFiles
            // are stored totals, and nothing in the schema keeps them equal to the number of child
            // rows.
            migrationBuilder.CreateTable(
                name: "ScanSummaries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    Token = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    ItemCount = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalNewFiles = table.Column<int>(type: "INTEGER", nullable: false),
                    GeneratedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScanSummaries", x => x.Id);
                });

            // Most item columns are non-null, so every insert must supply them: the integer ids
            // such as AniListId or MalId and all four UTC timestamps cannot be left empty, while
            // ComicVineId is nullable TEXT. AvgHoursToRead is REAL, but MinHoursToRead and
            // MaxHoursToRead are whole numbers.
            migrationBuilder.CreateTable(
                name: "ScanSummarySeriesItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ScanSummaryId = table.Column<int>(type: "INTEGER", nullable: false),
                    SeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    LibraryId = table.Column<int>(type: "INTEGER", nullable: false),
                    SeriesName = table.Column<string>(type: "TEXT", nullable: false),
                    LocalizedName = table.Column<string>(type: "TEXT", nullable: true),
                    OriginalName = table.Column<string>(type: "TEXT", nullable: true),
                    SortName = table.Column<string>(type: "TEXT", nullable: true),
                    LibraryName = table.Column<string>(type: "TEXT", nullable: true),
                    Format = table.Column<int>(type: "INTEGER", nullable: false),
                    NewFileCount = table.Column<int>(type: "INTEGER", nullable: false),
                    VolumeCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ChapterCount = table.Column<int>(type: "INTEGER", nullable: false),
                    PageCount = table.Column<int>(type: "INTEGER", nullable: false),
                    WordCount = table.Column<int>(type: "INTEGER", nullable: false),
                    AvgHoursToRead = table.Column<double>(type: "REAL", nullable: false),
                    MinHoursToRead = table.Column<int>(type: "INTEGER", nullable: false),
                    MaxHoursToRead = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastChapterAddedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastFolderScannedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastModifiedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LowestFolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    CoverImage = table.Column<string>(type: "TEXT", nullable: true),
                    PrimaryColor = table.Column<string>(type: "TEXT", nullable: true),
                    SecondaryColor = table.Column<string>(type: "TEXT", nullable: true),
                    AniListId = table.Column<int>(type: "INTEGER", nullable: false),
                    ComicVineId = table.Column<string>(type: "TEXT", nullable: true),
                    HardcoverId = table.Column<int>(type: "INTEGER", nullable: false),
                    MalId = table.Column<int>(type: "INTEGER", nullable: false),
                    MangaBakaId = table.Column<int>(type: "INTEGER", nullable: false),
                    MetronId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScanSummarySeriesItems", x => x.Id);
                    // Delete cascades from the parent, so removing a summary also removes all of
                    // its items; for example, deleting a summary with 12 items removes 13 rows.
                    table.ForeignKey(
                        name: "FK_ScanSummarySeriesItems_ScanSummaries_ScanSummaryId",
                        column: x => x.ScanSummaryId,
                        principalTable: "ScanSummaries",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Because the index is unique, inserting a second summary with an existing Token
            // fails.
            migrationBuilder.CreateIndex(
                name: "IX_ScanSummaries_Token",
                table: "ScanSummaries",
                column: "Token",
                unique: true);

            // This composite index is not unique and puts UserId before GeneratedAtUtc, which
            // suits listing one user's summaries by generation time.
            migrationBuilder.CreateIndex(
                name: "IX_ScanSummaries_UserId_GeneratedAtUtc",
                table: "ScanSummaries",
                columns: new[] { "UserId", "GeneratedAtUtc" });

            // A single-column index on the foreign key speeds up loading a summary's items and the
            // lookups made by the cascade.
            migrationBuilder.CreateIndex(
                name: "IX_ScanSummarySeriesItems_ScanSummaryId",
                table: "ScanSummarySeriesItems",
                column: "ScanSummaryId");

            // The index is not unique, so the database itself allows the same SeriesId twice in
            // one summary; any rule of one row per series has to come from the code that writes
            // the rows.
            migrationBuilder.CreateIndex(
                name: "IX_ScanSummarySeriesItems_ScanSummaryId_SeriesId",
                table: "ScanSummarySeriesItems",
                columns: new[] { "ScanSummaryId", "SeriesId" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The child table goes first, because dropping ScanSummaries while items still
            // reference it would break the foreign key.
            migrationBuilder.DropTable(
                name: "ScanSummarySeriesItems");

            migrationBuilder.DropTable(
                name: "ScanSummaries");
        }
    }
}
