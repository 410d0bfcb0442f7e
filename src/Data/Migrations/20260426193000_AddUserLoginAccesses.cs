/*
 * Creates the UserLoginAccesses table, holding one login-enabled flag per user id together with
 * the id of the user who last changed it and created and updated timestamps; Down removes it
 * again.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260426193000_AddUserLoginAccesses")]
    public partial class AddUserLoginAccesses : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Booleans are stored as SQLite INTEGER 0 or 1 and DateTime values as TEXT, and
            // Autoincrement stops SQLite from reusing the ids of deleted rows. UpdatedByUserId and
            // UpdatedAt may be null, unlike CreatedAt.
            migrationBuilder.CreateTable(
                name: "UserLoginAccesses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    IsLoginEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserLoginAccesses", x => x.Id);
                });

            // This index is unique on UserId, so a second insert for the same user is rejected and
            // a change has to update the existing row.
            migrationBuilder.CreateIndex(
                name: "IX_UserLoginAccesses_UserId",
                table: "UserLoginAccesses",
                column: "UserId",
                unique: true);
        }

        /// <summary>
        /// Dropping the table discards every stored flag, and reapplying Up recreates it empty.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "UserLoginAccesses");
        }
    }
}
