/*
 * Creates SeriesMangaBakaOverrides, where each row holds one KavitaSeriesId, an optional
 * MangaBakaSeriesId, the overriding user's id and created and updated times. A unique index on
 * KavitaSeriesId limits each series to one row. Down drops the table, and SQLite removes the index
 * along with it.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261214103000_AddSeriesMangaBakaOverrides")]
    public partial class AddSeriesMangaBakaOverrides : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // MangaBakaSeriesId and OverrideByUserId are nullable, so a row can exist for a series
            // with either one left empty.
            migrationBuilder.CreateTable(
                name: "SeriesMangaBakaOverrides",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    KavitaSeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    MangaBakaSeriesId = table.Column<int>(type: "INTEGER", nullable: true),
                    OverrideByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SeriesMangaBakaOverrides", x => x.Id);
                });

            // Unique, so inserting a second row for the same KavitaSeriesId fails. A change for
            // that series has to update the existing row.
            migrationBuilder.CreateIndex(
                name: "IX_SeriesMangaBakaOverrides_KavitaSeriesId",
                table: "SeriesMangaBakaOverrides",
                column: "KavitaSeriesId",
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "SeriesMangaBakaOverrides");
        }
    }
}
