/*
 * Adds three columns to SeriesWatchlists, a nullable last observed series id, a nullable status
 * text and a required alerts flag, and Down removes all three.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260508120000_AddMangaBakaPublishingStatusTracking")]
    public partial class AddMangaBakaPublishingStatusTracking : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both observed columns are nullable, so existing rows get NULL and keep it until a
            // value is written.
            migrationBuilder.AddColumn<int>(
                name: "LastObservedMangaBakaSeriesId",
                table: "SeriesWatchlists",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LastObservedMangaBakaStatus",
                table: "SeriesWatchlists",
                type: "TEXT",
                nullable: true);

            // The column is non-null with a false default, so every existing watchlist starts with
            // alerts off and has to be switched on explicitly.
            migrationBuilder.AddColumn<bool>(
                name: "PublishingStatusAlertsEnabled",
                table: "SeriesWatchlists",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropColumn discards that column's data for all rows, and rerunning Up restores
            // only the defaults or NULL.
            migrationBuilder.DropColumn(
                name: "LastObservedMangaBakaSeriesId",
                table: "SeriesWatchlists");

            migrationBuilder.DropColumn(
                name: "LastObservedMangaBakaStatus",
                table: "SeriesWatchlists");

            migrationBuilder.DropColumn(
                name: "PublishingStatusAlertsEnabled",
                table: "SeriesWatchlists");
        }
    }
}
