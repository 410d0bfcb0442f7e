/*
 * Adds manual override columns to LibraryInventorySeries: a required flag and a nullable
 * overriding series id, time and user id. Up indexes the flag and the id, and Down removes the two
 * indexes before the four columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260518184039_AddLibraryInventoryManualOverrides")]
    public partial class AddLibraryInventoryManualOverrides : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default marks every existing series as having no override, and SQLite
            // needs a non-null default to add a NOT NULL column to a table that already has rows.
            migrationBuilder.AddColumn<bool>(
                name: "HasManualMangaBakaOverride",
                table: "LibraryInventorySeries",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // The three detail columns are nullable, so existing rows receive NULL. The schema
            // does not tie them to the flag, so a row can hold a true flag with null details, or
            // the other way round.
            migrationBuilder.AddColumn<int>(
                name: "ManualMangaBakaSeriesId",
                table: "LibraryInventorySeries",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ManualMangaBakaOverrideAtUtc",
                table: "LibraryInventorySeries",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ManualMangaBakaOverrideByUserId",
                table: "LibraryInventorySeries",
                type: "INTEGER",
                nullable: true);

            // An index on the boolean flag suits selecting the rows that have an override.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryInventorySeries_HasManualMangaBakaOverride",
                table: "LibraryInventorySeries",
                column: "HasManualMangaBakaOverride");

            // The index is not unique, so many inventory rows may share one manual series id.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryInventorySeries_ManualMangaBakaSeriesId",
                table: "LibraryInventorySeries",
                column: "ManualMangaBakaSeriesId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The indexes are dropped before the columns they cover, because SQLite refuses to
            // drop a column that an index still covers.
            migrationBuilder.DropIndex(
                name: "IX_LibraryInventorySeries_HasManualMangaBakaOverride",
                table: "LibraryInventorySeries");

            migrationBuilder.DropIndex(
                name: "IX_LibraryInventorySeries_ManualMangaBakaSeriesId",
                table: "LibraryInventorySeries");

            // Dropping these columns discards every recorded override, and reapplying Up restores
            // only the false default and NULLs.
            migrationBuilder.DropColumn(
                name: "HasManualMangaBakaOverride",
                table: "LibraryInventorySeries");

            migrationBuilder.DropColumn(
                name: "ManualMangaBakaSeriesId",
                table: "LibraryInventorySeries");

            migrationBuilder.DropColumn(
                name: "ManualMangaBakaOverrideAtUtc",
                table: "LibraryInventorySeries");

            migrationBuilder.DropColumn(
                name: "ManualMangaBakaOverrideByUserId",
                table: "LibraryInventorySeries");
        }
    }
}
