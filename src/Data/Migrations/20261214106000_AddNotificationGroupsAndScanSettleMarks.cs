/*
 * Adds notification groups and per-library scan settle marks, and rebuilds ScanSummaries so a
 * summary can carry a NotificationGroupId with no UserId. Up turns off SQLite foreign-key
 * enforcement, copies ScanSummaries into a rebuilt table, swaps it in, turns enforcement back on
 * and recreates its indexes. It then creates NotificationGroups, LibraryNotificationGroups,
 * UserLibraryNotificationBaselines and LibraryScanSettleMarks with their indexes. Down removes the
 * four new tables and the NotificationGroupId column.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261214106000_AddNotificationGroupsAndScanSettleMarks")]
    public partial class AddNotificationGroupsAndScanSettleMarks : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite cannot make a column nullable in place: ScanSummaries is rebuilt the way EF
            // rebuilds a table, with UserId nullable and the new NotificationGroupId column.
            migrationBuilder.Sql("PRAGMA foreign_keys = 0;", suppressTransaction: true);

            // The temporary table already uses the final primary-key name PK_ScanSummaries, so the
            // name is correct once the table is renamed.
            migrationBuilder.CreateTable(
                name: "ef_temp_ScanSummaries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: true),
                    NotificationGroupId = table.Column<int>(type: "INTEGER", nullable: true),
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

            // Id is copied explicitly so every summary keeps its id. NotificationGroupId is left
            // out of the column list, so every copied row gets null there. For example, a row with
            // UserId 7 comes across with UserId 7 and NotificationGroupId null.
            migrationBuilder.Sql("""
                INSERT INTO "ef_temp_ScanSummaries" ("Id", "UserId", "Token", "Kind", "Title", "ItemCount", "TotalNewFiles", "GeneratedAtUtc")
                SELECT "Id", "UserId", "Token", "Kind", "Title", "ItemCount", "TotalNewFiles", "GeneratedAtUtc"
                FROM "ScanSummaries";
                """);

            // Dropping the old table also removes its indexes, which is why the Token and
            // UserId/GeneratedAtUtc indexes are created again below.
            migrationBuilder.DropTable(
                name: "ScanSummaries");

            migrationBuilder.RenameTable(
                name: "ef_temp_ScanSummaries",
                newName: "ScanSummaries");

            // Turning enforcement back on does not recheck rows already written.
            migrationBuilder.Sql("PRAGMA foreign_keys = 1;", suppressTransaction: true);

            // Unique, so no two summaries can share a Token.
            migrationBuilder.CreateIndex(
                name: "IX_ScanSummaries_Token",
                table: "ScanSummaries",
                column: "Token",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ScanSummaries_UserId_GeneratedAtUtc",
                table: "ScanSummaries",
                columns: new[] { "UserId", "GeneratedAtUtc" });

            // A plain index with no foreign key, so ScanSummaries.NotificationGroupId is not
            // constrained to an existing NotificationGroups row.
            migrationBuilder.CreateIndex(
                name: "IX_ScanSummaries_NotificationGroupId",
                table: "ScanSummaries",
                column: "NotificationGroupId");

            // Name and WebhookUrl are required, and ChannelId and the two last-seen ids start null
            // for a new group.
            migrationBuilder.CreateTable(
                name: "NotificationGroups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    WebhookUrl = table.Column<string>(type: "TEXT", nullable: false),
                    ChannelId = table.Column<string>(type: "TEXT", nullable: true),
                    LastSeenSeriesId = table.Column<int>(type: "INTEGER", nullable: true),
                    LastSeenMangaFileId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotificationGroups", x => x.Id);
                });

            // Each row links one library to one group. The two starting ids are optional.
            migrationBuilder.CreateTable(
                name: "LibraryNotificationGroups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LibraryId = table.Column<int>(type: "INTEGER", nullable: false),
                    NotificationGroupId = table.Column<int>(type: "INTEGER", nullable: false),
                    StartingSeriesId = table.Column<int>(type: "INTEGER", nullable: true),
                    StartingMangaFileId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryNotificationGroups", x => x.Id);
                    // Cascade means deleting a NotificationGroups row also deletes every library
                    // link that points at it.
                    table.ForeignKey(
                        name: "FK_LibraryNotificationGroups_NotificationGroups_NotificationGroupId",
                        column: x => x.NotificationGroupId,
                        principalTable: "NotificationGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Every column here is required, so a baseline row always records both last-seen ids
            // and both timestamps.
            migrationBuilder.CreateTable(
                name: "UserLibraryNotificationBaselines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    LibraryId = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSeenSeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSeenMangaFileId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserLibraryNotificationBaselines", x => x.Id);
                });

            // BurstStartMangaFileId is the only nullable column, so every other value must be
            // given on insert.
            migrationBuilder.CreateTable(
                name: "LibraryScanSettleMarks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LibraryId = table.Column<int>(type: "INTEGER", nullable: false),
                    LastMaxSeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    LastMaxMangaFileId = table.Column<int>(type: "INTEGER", nullable: false),
                    BurstStartMangaFileId = table.Column<int>(type: "INTEGER", nullable: true),
                    FirstSeenUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    MarksChangedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DiscoveredAfterBootstrap = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryScanSettleMarks", x => x.Id);
                });

            // Unique on LibraryId, so a library is linked to at most one notification group. The
            // non-unique index below lets one group hold many libraries.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryNotificationGroups_LibraryId",
                table: "LibraryNotificationGroups",
                column: "LibraryId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_LibraryNotificationGroups_NotificationGroupId",
                table: "LibraryNotificationGroups",
                column: "NotificationGroupId");

            // Unique, so there is at most one settle-mark row per library.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryScanSettleMarks_LibraryId",
                table: "LibraryScanSettleMarks",
                column: "LibraryId",
                unique: true);

            // Unique on the pair, so there is one baseline per user and library.
            migrationBuilder.CreateIndex(
                name: "IX_UserLibraryNotificationBaselines_UserId_LibraryId",
                table: "UserLibraryNotificationBaselines",
                columns: new[] { "UserId", "LibraryId" },
                unique: true);
        }

        /// <summary>
        /// After Down, ScanSummaries keeps UserId nullable. Only its NotificationGroupId column and
        /// that column's index are removed.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index must go before its column, since SQLite will not drop an indexed column.
            migrationBuilder.DropIndex(
                name: "IX_ScanSummaries_NotificationGroupId",
                table: "ScanSummaries");

            migrationBuilder.DropColumn(
                name: "NotificationGroupId",
                table: "ScanSummaries");

            migrationBuilder.DropTable(
                name: "LibraryScanSettleMarks");

            migrationBuilder.DropTable(
                name: "UserLibraryNotificationBaselines");

            // LibraryNotificationGroups is dropped before NotificationGroups, the table its
            // foreign key references.
            migrationBuilder.DropTable(
                name: "LibraryNotificationGroups");

            migrationBuilder.DropTable(
                name: "NotificationGroups");
        }
    }
}
