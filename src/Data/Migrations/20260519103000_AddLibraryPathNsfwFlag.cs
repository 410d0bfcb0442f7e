/*
 * Adds a required IsNsfw flag to LibraryPathMappings and removes it on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260519103000_AddLibraryPathNsfwFlag")]
    public partial class AddLibraryPathNsfwFlag : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default leaves every existing mapping unflagged, because a NOT NULL column
            // added to a table with rows needs a non-null default.
            migrationBuilder.AddColumn<bool>(
                name: "IsNsfw",
                table: "LibraryPathMappings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses each mapping's flag.
            migrationBuilder.DropColumn(
                name: "IsNsfw",
                table: "LibraryPathMappings");
        }
    }
}
