/*
 * Creates the BookmarkShares table and its three indexes; Down drops the table, which removes the
 * indexes with it.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260426170000_AddBookmarkShares")]
    public partial class AddBookmarkShares : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // CreatedUtc is the only required timestamp; UpdatedUtc, RevokedUtc and ShareToken are
            // all nullable.
            migrationBuilder.CreateTable(
                name: "BookmarkShares",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    BookmarkId = table.Column<int>(type: "INTEGER", nullable: false),
                    ShareToken = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RevokedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BookmarkShares", x => x.Id);
                });

            // One share row per bookmark.
            migrationBuilder.CreateIndex(
                name: "IX_BookmarkShares_BookmarkId",
                table: "BookmarkShares",
                column: "BookmarkId",
                unique: true);

            // The index is unique but the column is nullable: SQLite counts each NULL as distinct,
            // so many rows may lack a token while every token that is set must differ.
            migrationBuilder.CreateIndex(
                name: "IX_BookmarkShares_ShareToken",
                table: "BookmarkShares",
                column: "ShareToken",
                unique: true);

            // A plain index, so one user can own many shares and they can be listed without a full
            // scan.
            migrationBuilder.CreateIndex(
                name: "IX_BookmarkShares_UserId",
                table: "BookmarkShares",
                column: "UserId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "BookmarkShares");
        }
    }
}
