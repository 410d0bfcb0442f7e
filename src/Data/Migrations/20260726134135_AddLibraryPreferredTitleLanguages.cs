/*
 * Adds one nullable TEXT column, PreferredTitleLanguages, to LibraryPathMappings. Existing
 * mappings get null, and Down drops the column again.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260726134135_AddLibraryPreferredTitleLanguages")]
    public partial class AddLibraryPreferredTitleLanguages : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "PreferredTitleLanguages",
                table: "LibraryPathMappings",
                type: "TEXT",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Values stored in the column are lost on downgrade. They come back as null if Up runs
            // again.
            migrationBuilder.DropColumn(
                name: "PreferredTitleLanguages",
                table: "LibraryPathMappings");
        }
    }
}
