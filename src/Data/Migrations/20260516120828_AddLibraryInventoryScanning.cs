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

            migrationBuilder.CreateIndex(
                name: "IX_LibraryPathMappings_IsEnabled",
                table: "LibraryPathMappings",
                column: "IsEnabled");

            migrationBuilder.CreateIndex(
                name: "IX_LibraryPathMappings_LibraryId",
                table: "LibraryPathMappings",
                column: "LibraryId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_LibraryPathMappings_SelectedFolderPathId",
                table: "LibraryPathMappings",
                column: "SelectedFolderPathId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "LibraryPathMappings");
        }
    }
}
