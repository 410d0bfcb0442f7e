/*
 * Adds six standalone tables and adds three indexes to the existing DiscoverSeriesProjections
 * table; Down undoes both. Up creates all six tables before it builds any index, so each
 * CreateIndex finds its table. DiscoverSeriesProjections itself is never created or dropped here
 * and must already exist when Up runs. No foreign keys are declared, so columns such as UserId,
 * BookmarkId and LibraryId are plain integers that the database does not check against other
 * tables. All uniqueness rules live in the unique indexes, and inserting a duplicate key fails
 * with a constraint error.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261214107000_AddReaderPageTables")]
    public partial class AddReaderPageTables : Migration
    {
        /// <summary>
        /// Every table gets an INTEGER primary key with the Sqlite:Autoincrement annotation, so
        /// SQLite does not hand out an id again after its row is deleted. DateTime columns are
        /// stored as TEXT because SQLite has no date type.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ResultsJson is a single TEXT value that the database does not parse. EntryCount is a
            // separate required integer, so nothing in the schema ties the count to what the JSON
            // holds.
            migrationBuilder.CreateTable(
                name: "DiscoverPopularitySnapshots",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PeriodKey = table.Column<string>(type: "TEXT", nullable: false),
                    TypeKey = table.Column<string>(type: "TEXT", nullable: false),
                    ResultsJson = table.Column<string>(type: "TEXT", nullable: false),
                    EntryCount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DiscoverPopularitySnapshots", x => x.Id);
                });

            // Category is the only nullable column in this table. Kind, TagSlug and DisplayName
            // must all be supplied on insert.
            migrationBuilder.CreateTable(
                name: "SeriesTagCatalogEntries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    TagSlug = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SeriesTagCatalogEntries", x => x.Id);
                });

            // Each row links a series to a tag by KavitaSeriesId and TagSlug and stores LibraryId
            // beside them. That lets the (TagSlug, LibraryId) index below answer per-library tag
            // lookups without joining another table.
            migrationBuilder.CreateTable(
                name: "SeriesTagProjections",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    KavitaSeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    LibraryId = table.Column<int>(type: "INTEGER", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    TagSlug = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SeriesTagProjections", x => x.Id);
                });

            // The unique index below allows one cache row per seed id, so refreshing a seed has to
            // update its existing row; a second insert for the same seed fails.
            migrationBuilder.CreateTable(
                name: "MangaBakaReadersAlsoLikeCaches",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SeedMangaBakaSeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    ResultsJson = table.Column<string>(type: "TEXT", nullable: false),
                    RecommendationCount = table.Column<int>(type: "INTEGER", nullable: false),
                    FetchedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MangaBakaReadersAlsoLikeCaches", x => x.Id);
                });

            // CreatedUtc is required and UpdatedUtc is nullable, so a note that has never been
            // edited can hold NULL there.
            migrationBuilder.CreateTable(
                name: "BookmarkNotes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    BookmarkId = table.Column<int>(type: "INTEGER", nullable: false),
                    NoteMarkdown = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BookmarkNotes", x => x.Id);
                });

            // ShareCapOverride is a required integer, so every row stores a value for it.
            // UpdatedByUserId and UpdatedAt may be NULL.
            migrationBuilder.CreateTable(
                name: "UserBookmarkShareSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    ShareCapOverride = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserBookmarkShareSettings", x => x.Id);
                });

            // Unique on BookmarkId, so a bookmark carries at most one note and a second insert for
            // the same bookmark fails.
            migrationBuilder.CreateIndex(
                name: "IX_BookmarkNotes_BookmarkId",
                table: "BookmarkNotes",
                column: "BookmarkId",
                unique: true);

            // Not unique, because one user can own many notes. It speeds up fetching all notes by
            // UserId.
            migrationBuilder.CreateIndex(
                name: "IX_BookmarkNotes_UserId",
                table: "BookmarkNotes",
                column: "UserId");

            // Composite unique key allowing one snapshot per (PeriodKey, TypeKey) pair. Two rows
            // with the same period and the same type collide, while the same period with a
            // different type is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_DiscoverPopularitySnapshots_PeriodKey_TypeKey",
                table: "DiscoverPopularitySnapshots",
                columns: new[] { "PeriodKey", "TypeKey" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_MangaBakaReadersAlsoLikeCaches_SeedMangaBakaSeriesId",
                table: "MangaBakaReadersAlsoLikeCaches",
                column: "SeedMangaBakaSeriesId",
                unique: true);

            // Kind is not part of this key, so the same TagSlug can appear only once in the whole
            // catalog. Inserting it again under a different Kind fails.
            migrationBuilder.CreateIndex(
                name: "IX_SeriesTagCatalogEntries_TagSlug",
                table: "SeriesTagCatalogEntries",
                column: "TagSlug",
                unique: true);

            // Allows at most one projection per series and slug. As in the catalog index, Kind is
            // not part of the key.
            migrationBuilder.CreateIndex(
                name: "IX_SeriesTagProjections_KavitaSeriesId_TagSlug",
                table: "SeriesTagProjections",
                columns: new[] { "KavitaSeriesId", "TagSlug" },
                unique: true);

            // Not unique. Because TagSlug comes first, the index also serves queries that filter
            // on TagSlug alone, and LibraryId then narrows them to one library.
            migrationBuilder.CreateIndex(
                name: "IX_SeriesTagProjections_TagSlug_LibraryId",
                table: "SeriesTagProjections",
                columns: new[] { "TagSlug", "LibraryId" });

            // Allows one share-settings row per user.
            migrationBuilder.CreateIndex(
                name: "IX_UserBookmarkShareSettings_UserId",
                table: "UserBookmarkShareSettings",
                column: "UserId",
                unique: true);

            // The pair (KavitaSeriesId, MangaBakaSeriesId) is unique. Because KavitaSeriesId comes
            // first, lookups by KavitaSeriesId alone can use this index too.
            migrationBuilder.CreateIndex(
                name: "IX_DiscoverSeriesProjections_KavitaSeriesId_MangaBakaSeriesId",
                table: "DiscoverSeriesProjections",
                columns: new[] { "KavitaSeriesId", "MangaBakaSeriesId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DiscoverSeriesProjections_LibraryId",
                table: "DiscoverSeriesProjections",
                column: "LibraryId");

            // A separate index is needed because MangaBakaSeriesId is the second column of the
            // composite index above, and that index cannot serve a search on MangaBakaSeriesId by
            // itself.
            migrationBuilder.CreateIndex(
                name: "IX_DiscoverSeriesProjections_MangaBakaSeriesId",
                table: "DiscoverSeriesProjections",
                column: "MangaBakaSeriesId");
        }

        /// <summary>
        /// First drops the three indexes on DiscoverSeriesProjections, which keeps its rows, then
        /// drops the six tables in reverse creation order. Dropping a table also removes its own
        /// indexes, so those need no DropIndex call. All rows in the six tables are lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_DiscoverSeriesProjections_KavitaSeriesId_MangaBakaSeriesId",
                table: "DiscoverSeriesProjections");

            migrationBuilder.DropIndex(
                name: "IX_DiscoverSeriesProjections_LibraryId",
                table: "DiscoverSeriesProjections");

            migrationBuilder.DropIndex(
                name: "IX_DiscoverSeriesProjections_MangaBakaSeriesId",
                table: "DiscoverSeriesProjections");

            migrationBuilder.DropTable(
                name: "UserBookmarkShareSettings");

            migrationBuilder.DropTable(
                name: "BookmarkNotes");

            migrationBuilder.DropTable(
                name: "MangaBakaReadersAlsoLikeCaches");

            migrationBuilder.DropTable(
                name: "SeriesTagProjections");

            migrationBuilder.DropTable(
                name: "SeriesTagCatalogEntries");

            migrationBuilder.DropTable(
                name: "DiscoverPopularitySnapshots");
        }
    }
}
