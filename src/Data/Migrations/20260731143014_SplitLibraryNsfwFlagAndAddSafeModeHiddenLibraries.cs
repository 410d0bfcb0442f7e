/*
 * Splits the single IsNsfw flag on LibraryPathMappings into HideInSafeMode and
 * BlockOutsideSharing, and creates SafeModeHiddenLibraries to hold per-user library entries. Up
 * renames the old column, adds the new one, then copies the renamed flag into it. Down reverses
 * these steps.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260731143014_SplitLibraryNsfwFlagAndAddSafeModeHiddenLibraries")]
    public partial class SplitLibraryNsfwFlagAndAddSafeModeHiddenLibraries : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The one flag becomes two; a library that was marked keeps both effects.
            migrationBuilder.RenameColumn(
                name: "IsNsfw",
                table: "LibraryPathMappings",
                newName: "HideInSafeMode");

            // Added as false first so the NOT NULL constraint holds for existing rows before the
            // UPDATE below sets their real values.
            migrationBuilder.AddColumn<bool>(
                name: "BlockOutsideSharing",
                table: "LibraryPathMappings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Runs after the rename because it reads the column by its new name. A row with IsNsfw
            // 1 ends with both flags 1, and a row with 0 ends with both 0.
            migrationBuilder.Sql("UPDATE \"LibraryPathMappings\" SET \"BlockOutsideSharing\" = \"HideInSafeMode\";");

            migrationBuilder.CreateTable(
                name: "SafeModeHiddenLibraries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    LibraryId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SafeModeHiddenLibraries", x => x.Id);
                });

            // Unique on the pair, so a user can have only one row for a given library. A second
            // insert for the same pair fails.
            migrationBuilder.CreateIndex(
                name: "IX_SafeModeHiddenLibraries_UserId_LibraryId",
                table: "SafeModeHiddenLibraries",
                columns: new[] { "UserId", "LibraryId" },
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "SafeModeHiddenLibraries");

            migrationBuilder.DropColumn(
                name: "BlockOutsideSharing",
                table: "LibraryPathMappings");

            // Only HideInSafeMode survives, as IsNsfw. A library with HideInSafeMode 0 and
            // BlockOutsideSharing 1 comes back with IsNsfw 0.
            migrationBuilder.RenameColumn(
                name: "HideInSafeMode",
                table: "LibraryPathMappings",
                newName: "IsNsfw");
        }
    }
}
