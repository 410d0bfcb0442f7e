/*
 * Creates BackgroundJobExecutionStates, one row per text JobKey, holding success and attempt
 * timestamps, two consecutive counters, the last failure message, a crash-loop alert time and the
 * last trigger. Down drops the table and all recorded job state.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261214104000_AddBackgroundJobExecutionStates")]
    public partial class AddBackgroundJobExecutionStates : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The two counters and LastTrigger are required, and no default is given here, so each
            // insert must supply them.
            migrationBuilder.CreateTable(
                name: "BackgroundJobExecutionStates",
                columns: table => new
                {
                    JobKey = table.Column<string>(type: "TEXT", nullable: false),
                    LastSucceededAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AttemptStartedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ConsecutiveAbandonedAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                    ConsecutiveFailureCount = table.Column<int>(type: "INTEGER", nullable: false),
                    LastFailureMessage = table.Column<string>(type: "TEXT", nullable: true),
                    CrashLoopAlertedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastTrigger = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The text JobKey is the primary key, so there is no autoincrement id. A
                    // second row for the same key fails.
                    table.PrimaryKey("PK_BackgroundJobExecutionStates", x => x.JobKey);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "BackgroundJobExecutionStates");
        }
    }
}
