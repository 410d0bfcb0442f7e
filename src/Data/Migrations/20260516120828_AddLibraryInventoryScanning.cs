/*
 * Creates four tables for scanning library folders: path mappings, scan runs, discovered series
 * folders and the entries seen inside them. A LibraryPathMappings row ties one LibraryId to a
 * local path. LibraryInventorySeries rows hang off a mapping and LibraryInventorySightings rows
 * off a series, both through cascading foreign keys, which forms a three-level chain.
 * LibraryInventoryScanRuns stands alone and records each run's trigger, status, times and counts.
 * Up creates parents before children, and Down drops children first.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260516120828_AddLibraryInventoryScanning")]
    public partial class AddLibraryInventoryScanning : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // LocalPath and SelectedFolderPathId are both nullable, so a mapping can exist before
            // any folder is chosen, while IsEnabled is required. The LastScan columns are nullable
            // and stay empty until a scan outcome is written for the mapping.
            migrationBuilder.CreateTable(
                name: "LibraryPathMappings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LibraryId = table.Column<int>(type: "INTEGER", nullable: false),
                    SelectedFolderPathId = table.Column<int>(type: "INTEGER", nullable: true),
                    LocalPath = table.Column<string>(type: "TEXT", nullable: true),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    LastScannedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastScanStatus = table.Column<string>(type: "TEXT", nullable: true),
                    LastScanMessage = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryPathMappings", x => x.Id);
                });

            // An index on the enabled flag suits selecting only the enabled mappings.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryPathMappings_IsEnabled",
                table: "LibraryPathMappings",
                column: "IsEnabled");

            // The index is unique on LibraryId, so each library has at most one path mapping and
            // inserting a second one is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryPathMappings_LibraryId",
                table: "LibraryPathMappings",
                column: "LibraryId",
                unique: true);

            // The index is not unique, so several mappings may point at the same
            // SelectedFolderPathId. That column is a plain integer with no foreign key declared
            // here.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryPathMappings_SelectedFolderPathId",
                table: "LibraryPathMappings",
                column: "SelectedFolderPathId");

            // RootCount, DiscoveryCount, MatchedCount, UnmatchedCount and StaleCount are all
            // required, so a run row needs a value for each of them when it is inserted.
            // CompletedAtUtc and ErrorMessage are nullable.
            migrationBuilder.CreateTable(
                name: "LibraryInventoryScanRuns",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Trigger = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    StartedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    StartedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CompletedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RootCount = table.Column<int>(type: "INTEGER", nullable: false),
                    DiscoveryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    MatchedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    UnmatchedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    StaleCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // No foreign key ties a run to a mapping or to StartedByUserId, so deleting a
                    // mapping leaves the run history untouched.
                    table.PrimaryKey("PK_LibraryInventoryScanRuns", x => x.Id);
                });

            // Each row is one folder found under a mapping, keyed by RelativePath, with FullPath
            // and DisplayName required. IsActive is a stored flag kept next to the first-seen and
            // last-seen times, so a row can remain in the table with IsActive false. Two match
            // groups follow: HasKavitaMatch with a nullable series id, library id and method, and
            // HasMangaBakaMatch with a nullable id, status and method. In each group the flag is
            // required while its detail columns may be null.
            migrationBuilder.CreateTable(
                name: "LibraryInventorySeries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LibraryPathMappingId = table.Column<int>(type: "INTEGER", nullable: false),
                    RelativePath = table.Column<string>(type: "TEXT", nullable: false),
                    FullPath = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    FileCount = table.Column<int>(type: "INTEGER", nullable: false),
                    DirectoryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    FirstSeenAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSeenAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastScannedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    HasKavitaMatch = table.Column<bool>(type: "INTEGER", nullable: false),
                    KavitaSeriesId = table.Column<int>(type: "INTEGER", nullable: true),
                    KavitaLibraryId = table.Column<int>(type: "INTEGER", nullable: true),
                    KavitaMatchMethod = table.Column<string>(type: "TEXT", nullable: true),
                    HasMangaBakaMatch = table.Column<bool>(type: "INTEGER", nullable: false),
                    MangaBakaSeriesId = table.Column<int>(type: "INTEGER", nullable: true),
                    MangaBakaStatus = table.Column<string>(type: "TEXT", nullable: true),
                    MangaBakaMatchMethod = table.Column<string>(type: "TEXT", nullable: true),
                    LookupSignature = table.Column<string>(type: "TEXT", nullable: true),
                    DatabaseVersion = table.Column<string>(type: "TEXT", nullable: true),
                    MatchedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryInventorySeries", x => x.Id);
                    // Delete cascades from the mapping, so deleting a mapping deletes its series
                    // rows, and through the next table's cascade their sightings as well.
                    table.ForeignKey(
                        name: "FK_LibraryInventorySeries_LibraryPathMappings_LibraryPathMappingId",
                        column: x => x.LibraryPathMappingId,
                        principalTable: "LibraryPathMappings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each sighting is one entry under a series folder, and EntryType is free TEXT.
            // FileSizeBytes is a 64-bit value, and both it and LastModifiedUtc are nullable, so an
            // entry without a size or a timestamp can still be recorded.
            migrationBuilder.CreateTable(
                name: "LibraryInventorySightings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LibraryInventorySeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    RelativePath = table.Column<string>(type: "TEXT", nullable: false),
                    FullPath = table.Column<string>(type: "TEXT", nullable: false),
                    EntryName = table.Column<string>(type: "TEXT", nullable: false),
                    EntryType = table.Column<string>(type: "TEXT", nullable: false),
                    FileSizeBytes = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    FirstSeenAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSeenAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryInventorySightings", x => x.Id);
                    // This is the second level of the cascade: deleting a mapping that has 3
                    // series with 5 sightings each removes 1 + 3 + 15 = 19 rows.
                    table.ForeignKey(
                        name: "FK_LibraryInventorySightings_LibraryInventorySeries_LibraryInventorySeriesId",
                        column: x => x.LibraryInventorySeriesId,
                        principalTable: "LibraryInventorySeries",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Status comes before StartedAtUtc, which suits finding the runs in a given state
            // ordered by start time.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryInventoryScanRuns_Status_StartedAtUtc",
                table: "LibraryInventoryScanRuns",
                columns: new[] { "Status", "StartedAtUtc" });

            // The index is not unique, because several folders may point to the same external
            // series id, and unmatched rows hold NULL.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryInventorySeries_KavitaSeriesId",
                table: "LibraryInventorySeries",
                column: "KavitaSeriesId");

            // This index covers listing a mapping's series filtered by IsActive.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryInventorySeries_LibraryPathMappingId_IsActive",
                table: "LibraryInventorySeries",
                columns: new[] { "LibraryPathMappingId", "IsActive" });

            // The index is unique per mapping. The same RelativePath may appear under two
            // different mappings, but a second row with the same mapping and path is rejected, so
            // a rescan has to update the existing row.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryInventorySeries_LibraryPathMappingId_RelativePath",
                table: "LibraryInventorySeries",
                columns: new[] { "LibraryPathMappingId", "RelativePath" },
                unique: true);

            // A non-unique lookup by the second external series id, which is NULL on unmatched
            // rows.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryInventorySeries_MangaBakaSeriesId",
                table: "LibraryInventorySeries",
                column: "MangaBakaSeriesId");

            // This index covers listing a series' sightings filtered by IsActive.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryInventorySightings_LibraryInventorySeriesId_IsActive",
                table: "LibraryInventorySightings",
                columns: new[] { "LibraryInventorySeriesId", "IsActive" });

            // The index is unique on series and RelativePath. For example, series 7 can hold one
            // sighting at a given path, and series 8 can hold another sighting at the same path.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryInventorySightings_LibraryInventorySeriesId_RelativePath",
                table: "LibraryInventorySightings",
                columns: new[] { "LibraryInventorySeriesId", "RelativePath" },
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The drops reverse the order of Up: sightings, then series, then runs and mappings,
            // so no table is dropped while rows in another table still reference it.
            migrationBuilder.DropTable(
                name: "LibraryInventorySightings");

            migrationBuilder.DropTable(
                name: "LibraryInventorySeries");

            migrationBuilder.DropTable(
                name: "LibraryInventoryScanRuns");

            migrationBuilder.DropTable(
                name: "LibraryPathMappings");
        }
    }
}
