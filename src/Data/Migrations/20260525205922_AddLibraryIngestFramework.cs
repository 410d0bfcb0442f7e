/*
 * Creates four tables for bringing files from source folders into libraries: folder mappings, scan
 * runs, title aliases and per-file items. Each LibraryIngestItems row belongs to one
 * LibraryIngestFolderMappings row through a cascading foreign key. The runs and aliases tables
 * stand alone and refer to libraries and series only by plain integer ids. Items carry a parsed
 * and normalized title, a Status string, match details and a destination path, while aliases map a
 * normalized title within a library to one series id. Up builds the mapping table before the items
 * that reference it, and Down drops the items first.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260525205922_AddLibraryIngestFramework")]
    public partial class AddLibraryIngestFramework : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SourcePath is required and made unique by the index below, while LibraryId is not
            // unique. One library can therefore receive files from several source folders, but
            // each source path belongs to only one mapping. AllowCreateNewSeriesFolders is a
            // required flag on each mapping, and the LastScan columns are nullable.
            migrationBuilder.CreateTable(
                name: "LibraryIngestFolderMappings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LibraryId = table.Column<int>(type: "INTEGER", nullable: false),
                    SourcePath = table.Column<string>(type: "TEXT", nullable: false),
                    LocalPath = table.Column<string>(type: "TEXT", nullable: true),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    AllowCreateNewSeriesFolders = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    LastScannedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastScanStatus = table.Column<string>(type: "TEXT", nullable: true),
                    LastScanMessage = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryIngestFolderMappings", x => x.Id);
                });

            // MappingCount and the six outcome counts are all required, so a run row needs every
            // count when it is inserted. Nothing in the schema makes the outcome counts add up to
            // DiscoveryCount.
            migrationBuilder.CreateTable(
                name: "LibraryIngestScanRuns",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Trigger = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    StartedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    StartedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CompletedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    MappingCount = table.Column<int>(type: "INTEGER", nullable: false),
                    DiscoveryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    MatchedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    PendingCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ImportedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    BlockedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    FailedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryIngestScanRuns", x => x.Id);
                });

            // Each alias ties a NormalizedTitle within one LibraryId to a required KavitaSeriesId.
            // Source is required, Confidence is optional text, and RawTitleExample and
            // KavitaSeriesName are nullable.
            migrationBuilder.CreateTable(
                name: "LibraryIngestTitleAliases",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LibraryId = table.Column<int>(type: "INTEGER", nullable: false),
                    NormalizedTitle = table.Column<string>(type: "TEXT", nullable: false),
                    RawTitleExample = table.Column<string>(type: "TEXT", nullable: true),
                    KavitaSeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    KavitaSeriesName = table.Column<string>(type: "TEXT", nullable: true),
                    Source = table.Column<string>(type: "TEXT", nullable: false),
                    Confidence = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryIngestTitleAliases", x => x.Id);
                });

            // Each row is one file under a mapping. Status is required free TEXT, so its valid
            // values are set by the code that writes it. The match columns, the destination paths,
            // ImportedAtUtc and FailureMessage are nullable, while RequiresNewSeriesFolder and the
            // three seen and scanned times are required. SourceFingerprint is nullable, so a row
            // can exist without one.
            migrationBuilder.CreateTable(
                name: "LibraryIngestItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LibraryIngestFolderMappingId = table.Column<int>(type: "INTEGER", nullable: false),
                    RelativePath = table.Column<string>(type: "TEXT", nullable: false),
                    FullPath = table.Column<string>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    FileExtension = table.Column<string>(type: "TEXT", nullable: true),
                    FileSizeBytes = table.Column<long>(type: "INTEGER", nullable: true),
                    LastModifiedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SourceFingerprint = table.Column<string>(type: "TEXT", nullable: true),
                    ParsedTitle = table.Column<string>(type: "TEXT", nullable: true),
                    NormalizedParsedTitle = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    MatchedKavitaSeriesId = table.Column<int>(type: "INTEGER", nullable: true),
                    MatchedKavitaSeriesName = table.Column<string>(type: "TEXT", nullable: true),
                    MatchMethod = table.Column<string>(type: "TEXT", nullable: true),
                    MatchConfidence = table.Column<string>(type: "TEXT", nullable: true),
                    RequiresNewSeriesFolder = table.Column<bool>(type: "INTEGER", nullable: false),
                    DestinationRelativePath = table.Column<string>(type: "TEXT", nullable: true),
                    DestinationFullPath = table.Column<string>(type: "TEXT", nullable: true),
                    FirstSeenAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSeenAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastScannedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ImportedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FailureMessage = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryIngestItems", x => x.Id);
                    // Delete cascades from the mapping, so deleting a mapping deletes all its
                    // items; for example, a mapping with 40 items removes 41 rows. Runs and
                    // aliases are unaffected because they have no foreign key.
                    table.ForeignKey(
                        name: "FK_LibraryIngestItems_LibraryIngestFolderMappings_LibraryIngestFolderMappingId",
                        column: x => x.LibraryIngestFolderMappingId,
                        principalTable: "LibraryIngestFolderMappings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // An index on the enabled flag suits selecting the enabled mappings.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestFolderMappings_IsEnabled",
                table: "LibraryIngestFolderMappings",
                column: "IsEnabled");

            // The index is not unique, which matches one library having many mappings.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestFolderMappings_LibraryId",
                table: "LibraryIngestFolderMappings",
                column: "LibraryId");

            // The index is unique, so a second mapping with the same SourcePath string is
            // rejected. The comparison is on the stored string, so two different spellings of one
            // folder are not treated as equal.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestFolderMappings_SourcePath",
                table: "LibraryIngestFolderMappings",
                column: "SourcePath",
                unique: true);

            // The index is unique on mapping and RelativePath. A rescan that sees the same file
            // has to update its existing row, while the same relative path under another mapping
            // is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestItems_LibraryIngestFolderMappingId_RelativePath",
                table: "LibraryIngestItems",
                columns: new[] { "LibraryIngestFolderMappingId", "RelativePath" },
                unique: true);

            // This index covers listing one mapping's items that have a given Status.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestItems_LibraryIngestFolderMappingId_Status",
                table: "LibraryIngestItems",
                columns: new[] { "LibraryIngestFolderMappingId", "Status" });

            // The index is not unique, so many files may match one series.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestItems_MatchedKavitaSeriesId",
                table: "LibraryIngestItems",
                column: "MatchedKavitaSeriesId");

            // A non-unique index for lookup by normalized title, which allows duplicates and
            // NULLs.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestItems_NormalizedParsedTitle",
                table: "LibraryIngestItems",
                column: "NormalizedParsedTitle");

            // The index is not unique, so the same fingerprint can appear on several items, and
            // rows without a fingerprint hold NULL.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestItems_SourceFingerprint",
                table: "LibraryIngestItems",
                column: "SourceFingerprint");

            // Status comes first and then the start time, which suits finding the runs in a given
            // state ordered by start time.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestScanRuns_Status_StartedAtUtc",
                table: "LibraryIngestScanRuns",
                columns: new[] { "Status", "StartedAtUtc" });

            // The index is not unique, so several aliases may point to one series.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestTitleAliases_KavitaSeriesId",
                table: "LibraryIngestTitleAliases",
                column: "KavitaSeriesId");

            // The index is unique on library and normalized title. For example, a title normalized
            // to one string maps to exactly one series in library 2, while library 3 can map the
            // same string to a different series.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestTitleAliases_LibraryId_NormalizedTitle",
                table: "LibraryIngestTitleAliases",
                columns: new[] { "LibraryId", "NormalizedTitle" },
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Items are dropped first because they reference the mapping table. The aliases and
            // runs tables have no foreign keys, so they could be dropped in any order.
            migrationBuilder.DropTable(
                name: "LibraryIngestItems");

            migrationBuilder.DropTable(
                name: "LibraryIngestTitleAliases");

            migrationBuilder.DropTable(
                name: "LibraryIngestScanRuns");

            migrationBuilder.DropTable(
                name: "LibraryIngestFolderMappings");
        }
    }
}
