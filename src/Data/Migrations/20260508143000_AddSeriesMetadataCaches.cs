/*
 * Creates SeriesMetadataCaches, which holds one row per SeriesId. Each row records whether a
 * lookup found a match, the matched series id, status and method, a LookupSignature, a
 * DatabaseVersion, and the refresh and match times; Down drops the table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260508143000_AddSeriesMetadataCaches")]
    public partial class AddSeriesMetadataCaches : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // HasMatch is required, while MangaBakaSeriesId, Status, MatchMethod and MatchedAtUtc
            // are nullable, so a row can record a lookup that found nothing. LookupSignature and
            // DatabaseVersion are required on every row.
            migrationBuilder.CreateTable(
                name: "SeriesMetadataCaches",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    LibraryId = table.Column<int>(type: "INTEGER", nullable: false),
                    HasMatch = table.Column<bool>(type: "INTEGER", nullable: false),
                    MangaBakaSeriesId = table.Column<int>(type: "INTEGER", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: true),
                    MatchMethod = table.Column<string>(type: "TEXT", nullable: true),
                    LookupSignature = table.Column<string>(type: "TEXT", nullable: false),
                    DatabaseVersion = table.Column<string>(type: "TEXT", nullable: false),
                    RefreshedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    MatchedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SeriesMetadataCaches", x => x.Id);
                });

            // DatabaseVersion comes first in this composite index, which suits filtering rows by
            // version and then by the match flag.
            migrationBuilder.CreateIndex(
                name: "IX_SeriesMetadataCaches_DatabaseVersion_HasMatch",
                table: "SeriesMetadataCaches",
                columns: new[] { "DatabaseVersion", "HasMatch" });

            // The index is unique on SeriesId, so a second cache row for the same series is
            // rejected, and a refresh has to update the existing row instead of adding one.
            migrationBuilder.CreateIndex(
                name: "IX_SeriesMetadataCaches_SeriesId",
                table: "SeriesMetadataCaches",
                column: "SeriesId",
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes every cached lookup.
            migrationBuilder.DropTable(
                name: "SeriesMetadataCaches");
        }
    }
}
