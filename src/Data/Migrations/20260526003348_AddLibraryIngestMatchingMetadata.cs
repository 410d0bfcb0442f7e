/*
 * Extends LibraryIngestItems with match metadata: one required flag, five nullable columns and a
 * non-unique index on MangaBakaSeriesId. Up adds the columns first and the index last. Down undoes
 * this in reverse and drops the index before any column. Rows already in the table get false for
 * the flag and null for everything else, so no existing data is rewritten.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260526003348_AddLibraryIngestMatchingMetadata")]
    public partial class AddLibraryIngestMatchingMetadata : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Required, so existing rows need the false default. SQLite stores the bool as INTEGER
            // 0 or 1.
            migrationBuilder.AddColumn<bool>(
                name: "HasMangaBakaMatch",
                table: "LibraryIngestItems",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "MangaBakaSeriesId",
                table: "LibraryIngestItems",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "MangaBakaTitle",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "MangaBakaStatus",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            // SQLite has no date type, so EF keeps the DateTime as TEXT.
            migrationBuilder.AddColumn<DateTime>(
                name: "MatchedAtUtc",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ProposedSeriesName",
                table: "LibraryIngestItems",
                type: "TEXT",
                nullable: true);

            // Not unique: several ingest items may carry the same MangaBakaSeriesId, and the
            // column may be null.
            migrationBuilder.CreateIndex(
                name: "IX_LibraryIngestItems_MangaBakaSeriesId",
                table: "LibraryIngestItems",
                column: "MangaBakaSeriesId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index goes first because SQLite will not drop a column that an index still uses.
            migrationBuilder.DropIndex(
                name: "IX_LibraryIngestItems_MangaBakaSeriesId",
                table: "LibraryIngestItems");

            // Each drop discards the values the column held. A later Up brings the columns back
            // empty, with the flag false.
            migrationBuilder.DropColumn(
                name: "HasMangaBakaMatch",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "MangaBakaSeriesId",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "MangaBakaTitle",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "MangaBakaStatus",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "MatchedAtUtc",
                table: "LibraryIngestItems");

            migrationBuilder.DropColumn(
                name: "ProposedSeriesName",
                table: "LibraryIngestItems");
        }
    }
}
