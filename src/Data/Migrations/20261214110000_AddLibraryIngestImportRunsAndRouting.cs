/*
 * Adds new columns to three existing ingest and inventory tables and creates four tables: import
 * runs, per-file processing results, folder-to-series maps and series skip rules. Up adds all the
 * columns first, then creates the tables and their indexes. Down removes the columns, then drops
 * the tables in reverse creation order. Nullable columns added to existing tables read NULL on old
 * rows, and each non-nullable bool is added with a default of false, so old rows read 0. No
 * foreign keys are declared, so every id column, including both ImportRunId columns, is a plain
 * integer that the database does not check.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261214110000_AddLibraryIngestImportRunsAndRouting")]
    public partial class AddLibraryIngestImportRunsAndRouting : Migration
    {
        /// <summary>
        /// LibraryIngestFolderMappings, LibraryIngestItems and LibraryInventorySeries must already
        /// exist, because AddColumn only changes a table and does not create it.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All five folder-mapping columns are nullable TEXT, so adding them needs no default
            // and existing mappings simply hold NULL in each.
            migrationBuilder.AddColumn<string>(
                name: "CompletedFolderPath",
                table: "LibraryIngestFolderMappings",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SkippedFolderPath",
                table: "LibraryIngestFolderMappings",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ConflictFolderPath",
                table: "LibraryIngestFolderMappings",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OnlineMarkerFileName",
                table: "LibraryIngestFolderMappings",
                type: "TEXT",
                nullable: true);

            // NamingMode is stored as TEXT rather than an integer code, and it is NULL on mappings
            // that existed before this migration.
            migrationBuilder.AddColumn<string>(
                name: "NamingMode",
                table: "LibraryIngestFolderMappings",
                type: "TEXT",
                nullable: true);

            // Starts a run of twelve nullable TEXT columns named Parsed. Even the number-like
            // values are stored as strings, so a value such as 10.5 keeps its written form.
            // Sorting on these columns in SQL compares text, so 10 sorts before 9.
            migrationBuilder.AddColumn<string>(
                name: "ParsedVolume",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParsedChapter",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            // ParsedChapterEnd is nullable independently of ParsedChapter, so a row can hold a
            // start chapter with no end.
            migrationBuilder.AddColumn<string>(
                name: "ParsedChapterEnd",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParsedDecimal",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParsedPart",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParsedVersion",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParsedKind",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParsedChapterTitle",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParsedVolumeTitle",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            // The year is TEXT as well, so comparing it in SQL is a string comparison.
            migrationBuilder.AddColumn<string>(
                name: "ParsedYear",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParsedGroup",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParsedFlags",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            // A NOT NULL column added to a table that already has rows needs a non-null default.
            // defaultValue false fills every existing item with 0.
            migrationBuilder.AddColumn<bool>(
                name: "IsOneShot",
                table: "LibraryIngestItems",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Same default as IsOneShot, so existing items read as not being container archives.
            migrationBuilder.AddColumn<bool>(
                name: "IsContainerArchive",
                table: "LibraryIngestItems",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Nullable integer, so NULL on old rows stays distinct from a stored count of 0.
            migrationBuilder.AddColumn<int>(
                name: "EmbeddedFileCount",
                table: "LibraryIngestItems",
                type: "INTEGER",
                nullable: true);

            // EmbeddedEntryNamesJson and EmbeddedParseOverridesJson hold JSON as plain TEXT.
            // SQLite stores the string without parsing or checking it.
            migrationBuilder.AddColumn<string>(
                name: "EmbeddedEntryNamesJson",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "EmbeddedParseOverridesJson",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            // Added with default false, so items that existed before this migration read as not
            // root-level.
            migrationBuilder.AddColumn<bool>(
                name: "SourceIsRootLevel",
                table: "LibraryIngestItems",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "ProposedFileName",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            // Nullable, with no index or foreign key. Older items keep NULL, and the database
            // accepts any integer here, whether or not a matching run row exists.
            migrationBuilder.AddColumn<int>(
                name: "ImportRunId",
                table: "LibraryIngestItems",
                type: "INTEGER",
                nullable: true);

            // Declared as long. SQLite INTEGER holds 64 bits, so a size such as 3,000,000,000
            // bytes fits even though it is larger than the int maximum of 2,147,483,647.
            migrationBuilder.AddColumn<long>(
                name: "FinalSizeBytes",
                table: "LibraryIngestItems",
                type: "INTEGER",
                nullable: true);

            // A nullable path stored on each item, separate from the ConflictFolderPath column
            // added to folder mappings above.
            migrationBuilder.AddColumn<string>(
                name: "ConflictPath",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            // Existing inventory rows get false here. The ComicsOrg id, status and match-method
            // columns that follow stay NULL until something writes them.
            migrationBuilder.AddColumn<bool>(
                name: "HasComicsOrgMatch",
                table: "LibraryInventorySeries",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "ComicsOrgSeriesId",
                table: "LibraryInventorySeries",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ComicsOrgStatus",
                table: "LibraryInventorySeries",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ComicsOrgMatchMethod",
                table: "LibraryInventorySeries",
                type: "TEXT",
                nullable: true);

            // The manual override flag defaults to false. Its series id, timestamps and user ids
            // are all nullable and hold NULL on existing rows.
            migrationBuilder.AddColumn<bool>(
                name: "HasManualComicsOrgOverride",
                table: "LibraryInventorySeries",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "ManualComicsOrgSeriesId",
                table: "LibraryInventorySeries",
                type: "INTEGER",
                nullable: true);

            // Stored as TEXT, like every DateTime column in this schema.
            migrationBuilder.AddColumn<DateTime>(
                name: "ManualComicsOrgOverrideAtUtc",
                table: "LibraryInventorySeries",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ManualComicsOrgOverrideByUserId",
                table: "LibraryInventorySeries",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ManualComicsOrgAssignedAtUtc",
                table: "LibraryInventorySeries",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ManualComicsOrgAssignedByUserId",
                table: "LibraryInventorySeries",
                type: "INTEGER",
                nullable: true);

            // The run counters and byte totals are NOT NULL, so each new row must supply them, and
            // the byte totals are longs so they can go past the int range. RunIdentifier is a Guid
            // stored as TEXT and has no unique index. CompletedAtUtc, LastProgressAtUtc,
            // CurrentActivity and ErrorMessage can be NULL, while StartedAtUtc is required.
            migrationBuilder.CreateTable(
                name: "LibraryIngestImportRuns",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RunIdentifier = table.Column<Guid>(type: "TEXT", nullable: false),
                    TriggerType = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    StartedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    StartedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CompletedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastProgressAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CurrentActivity = table.Column<string>(type: "TEXT", nullable: true),
                    FilesProcessed = table.Column<int>(type: "INTEGER", nullable: false),
                    FilesSkipped = table.Column<int>(type: "INTEGER", nullable: false),
                    FilesFailed = table.Column<int>(type: "INTEGER", nullable: false),
                    FilesConflicted = table.Column<int>(type: "INTEGER", nullable: false),
                    FoldersCompleted = table.Column<int>(type: "INTEGER", nullable: false),
                    FoldersSkipped = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalOriginalBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    TotalFinalBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    SpaceSavedBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryIngestImportRuns", x => x.Id);
                });

            // Each record carries a required ImportRunId, while IngestItemId is nullable. The
            // sizes and ProcessingTimeMs are longs. SourcePath, DestinationPath, ConversionResult
            // and Outcome are required text, and the failure and container fields are nullable.
            migrationBuilder.CreateTable(
                name: "LibraryIngestProcessingRecords",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ImportRunId = table.Column<int>(type: "INTEGER", nullable: false),
                    IngestItemId = table.Column<int>(type: "INTEGER", nullable: true),
                    SourcePath = table.Column<string>(type: "TEXT", nullable: false),
                    DestinationPath = table.Column<string>(type: "TEXT", nullable: false),
                    OriginalSizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    FinalSizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    SpaceSavedBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    ProcessingTimeMs = table.Column<long>(type: "INTEGER", nullable: false),
                    ConversionResult = table.Column<string>(type: "TEXT", nullable: false),
                    ProcessedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Outcome = table.Column<string>(type: "TEXT", nullable: false),
                    FailureReason = table.Column<string>(type: "TEXT", nullable: true),
                    ErrorDetail = table.Column<string>(type: "TEXT", nullable: true),
                    ContainerPath = table.Column<string>(type: "TEXT", nullable: true),
                    ContainerEntryName = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryIngestProcessingRecords", x => x.Id);
                });

            // KavitaSeriesId is nullable, so a folder can map to a SeriesName without a series id.
            // Source is required text.
            migrationBuilder.CreateTable(
                name: "LibraryIngestFolderSeriesMaps",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LibraryIngestFolderMappingId = table.Column<int>(type: "INTEGER", nullable: false),
                    TopFolderPath = table.Column<string>(type: "TEXT", nullable: false),
                    SeriesName = table.Column<string>(type: "TEXT", nullable: false),
                    KavitaSeriesId = table.Column<int>(type: "INTEGER", nullable: true),
                    Source = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryIngestFolderSeriesMaps", x => x.Id);
                });

            // NormalizedTitle is required and RawTitleExample is optional. The unique index below
            // uses only NormalizedTitle.
            migrationBuilder.CreateTable(
                name: "LibraryIngestSeriesSkipRules",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LibraryId = table.Column<int>(type: "INTEGER", nullable: false),
                    NormalizedTitle = table.Column<string>(type: "TEXT", nullable: false),
                    RawTitleExample = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryIngestSeriesSkipRules", x => x.Id);
                });

            // Allows one map row per top folder within a folder mapping. SQLite's default BINARY
            // collation applies, so two paths that differ only in letter case count as different
            // keys.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestFolderSeriesMaps_LibraryIngestFolderMappingId_TopFolderPath",
                table: "LibraryIngestFolderSeriesMaps",
                columns: new[] { "LibraryIngestFolderMappingId", "TopFolderPath" },
                unique: true);

            // Status comes first, so queries that filter by Status can use this index and read
            // rows already ordered by StartedAtUtc. A query on StartedAtUtc alone cannot use it.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestImportRuns_Status_StartedAtUtc",
                table: "LibraryIngestImportRuns",
                columns: new[] { "Status", "StartedAtUtc" });

            // Not unique, because one run has many processing records. It speeds up fetching all
            // records for a run.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestProcessingRecords_ImportRunId",
                table: "LibraryIngestProcessingRecords",
                column: "ImportRunId");

            // A title can be skipped at most once per library, and the same NormalizedTitle can
            // still appear in another library. The check compares the exact stored string.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestSeriesSkipRules_LibraryId_NormalizedTitle",
                table: "LibraryIngestSeriesSkipRules",
                columns: new[] { "LibraryId", "NormalizedTitle" },
                unique: true);
        }

        /// <summary>
        /// Drops the added columns first, then the four tables in reverse creation order. Values in
        /// the dropped columns and tables are lost, and the new tables' indexes are removed along
        /// with them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The folder-mapping columns are removed first, in the same order Up added them.
            migrationBuilder.DropColumn(
                name: "CompletedFolderPath",
                table: "LibraryIngestFolderMappings");

            migrationBuilder.DropColumn(
                name: "SkippedFolderPath",
                table: "LibraryIngestFolderMappings");

            migrationBuilder.DropColumn(
                name: "ConflictFolderPath",
                table: "LibraryIngestFolderMappings");

            migrationBuilder.DropColumn(
                name: "OnlineMarkerFileName",
                table: "LibraryIngestFolderMappings");

            migrationBuilder.DropColumn(
                name: "NamingMode",
                table: "LibraryIngestFolderMappings");

            // Removes every parsed-part, flag, embedded-file, naming and run-link column from
            // LibraryIngestItems, discarding whatever was stored in them.
            migrationBuilder.DropColumn(
                name: "ParsedVolume",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "ParsedChapter",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "ParsedChapterEnd",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "ParsedDecimal",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "ParsedPart",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "ParsedVersion",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "ParsedKind",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "ParsedChapterTitle",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "ParsedVolumeTitle",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "ParsedYear",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "ParsedGroup",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "ParsedFlags",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "IsOneShot",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "IsContainerArchive",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "EmbeddedFileCount",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "EmbeddedEntryNamesJson",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "EmbeddedParseOverridesJson",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "SourceIsRootLevel",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "ProposedFileName",
                table: "LibraryIngestItems");

            // Dropping ImportRunId here does not touch the ImportRunId column of
            // LibraryIngestProcessingRecords, which stays until that table is dropped below.
            migrationBuilder.DropColumn(
                name: "ImportRunId",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "FinalSizeBytes",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "ConflictPath",
                table: "LibraryIngestItems");

            // Removes all ten ComicsOrg columns from LibraryInventorySeries, including the manual
            // override data.
            migrationBuilder.DropColumn(
                name: "HasComicsOrgMatch",
                table: "LibraryInventorySeries");

            migrationBuilder.DropColumn(
                name: "ComicsOrgSeriesId",
                table: "LibraryInventorySeries");

            migrationBuilder.DropColumn(
                name: "ComicsOrgStatus",
                table: "LibraryInventorySeries");

            migrationBuilder.DropColumn(
                name: "ComicsOrgMatchMethod",
                table: "LibraryInventorySeries");

            migrationBuilder.DropColumn(
                name: "HasManualComicsOrgOverride",
                table: "LibraryInventorySeries");

            migrationBuilder.DropColumn(
                name: "ManualComicsOrgSeriesId",
                table: "LibraryInventorySeries");

            migrationBuilder.DropColumn(
                name: "ManualComicsOrgOverrideAtUtc",
                table: "LibraryInventorySeries");

            migrationBuilder.DropColumn(
                name: "ManualComicsOrgOverrideByUserId",
                table: "LibraryInventorySeries");

            migrationBuilder.DropColumn(
                name: "ManualComicsOrgAssignedAtUtc",
                table: "LibraryInventorySeries");

            migrationBuilder.DropColumn(
                name: "ManualComicsOrgAssignedByUserId",
                table: "LibraryInventorySeries");

            // The tables are dropped last, starting with the one Up created last.
            migrationBuilder.DropTable(
                name: "LibraryIngestSeriesSkipRules");

            migrationBuilder.DropTable(
                name: "LibraryIngestFolderSeriesMaps");

            migrationBuilder.DropTable(
                name: "LibraryIngestProcessingRecords");

            // Dropped after the processing-records table, the reverse of Up, which created the
            // runs table first.
            migrationBuilder.DropTable(
                name: "LibraryIngestImportRuns");
        }
    }
}
