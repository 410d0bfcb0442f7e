/*
 * Adds a non-null IsHidden flag to SeriesWatchlists and drops it on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260427133000_AddHiddenSeriesToWatchlists")]
    public partial class AddHiddenSeriesToWatchlists : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills every existing watchlist row with 0, so those rows start out
            // not hidden. SQLite rejects adding a NOT NULL column without a non-null default.
            migrationBuilder.AddColumn<bool>(
                name: "IsHidden",
                table: "SeriesWatchlists",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses every stored hidden flag.
            migrationBuilder.DropColumn(
                name: "IsHidden",
                table: "SeriesWatchlists");
        }
    }
}
