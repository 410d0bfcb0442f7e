/*
 * Creates one evaluation-state row per user and fills it from existing UserAchievements rows
 * within the same Up, after setting EarnedAtPrecision on every existing award. The steps run in
 * this order: create the table, build the unique index, run the UPDATE, run the INSERT. The seeded
 * rows are therefore checked against the UserId index as they go in.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261214108000_AddUserAchievementEvaluationStates")]
    public partial class AddUserAchievementEvaluationStates : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "UserAchievementEvaluationStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    FirstEvaluatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastEvaluatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DatingVersion = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserAchievementEvaluationStates", x => x.Id);
                });

            // Unique on UserId, so a user has at most one state row. The INSERT below groups by
            // UserId so that it produces exactly one row per user.
            migrationBuilder.CreateIndex(
                name: "IX_UserAchievementEvaluationStates_UserId",
                table: "UserAchievementEvaluationStates",
                column: "UserId",
                unique: true);

            // Awards filed before evaluations were tracked carry the time they were filed, not when
            // they were earned: they are marked Recorded and their readers wait for the one-time
            // re-dating at start (DatingVersion 0).
            migrationBuilder.Sql("""UPDATE "UserAchievements" SET "EarnedAtPrecision" = 1;""");
            // Seeds only users who own at least one achievement; users without any get no row. For
            // example, a user whose awards have EarnedAt values of 10:00 and 12:00 gets
            // FirstEvaluatedAtUtc 10:00 and LastEvaluatedAtUtc 12:00. MIN and MAX run on TEXT
            // values, so they compare the stored strings.
            migrationBuilder.Sql("""
                INSERT INTO "UserAchievementEvaluationStates" ("UserId", "FirstEvaluatedAtUtc", "LastEvaluatedAtUtc", "DatingVersion")
                SELECT "UserId", MIN("EarnedAt"), MAX("EarnedAt"), 0 FROM "UserAchievements" GROUP BY "UserId";
                """);
        }

        /// <summary>
        /// Drops only the state table. The EarnedAtPrecision values set by Up stay in
        /// UserAchievements.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "UserAchievementEvaluationStates");
        }
    }
}
