/*
 * Adds a nullable PublicProfileName text column to UserProfiles, and Down removes it again.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260426123000_AddPublicProfileNameToUserProfiles")]
    public partial class AddPublicProfileNameToUserProfiles : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so existing profile rows get NULL and nothing has to be
            // backfilled.
            migrationBuilder.AddColumn<string>(
                name: "PublicProfileName",
                table: "UserProfiles",
                type: "TEXT",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored name.
            migrationBuilder.DropColumn(
                name: "PublicProfileName",
                table: "UserProfiles");
        }
    }
}
