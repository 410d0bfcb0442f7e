/*
 * Creates twelve of the application's SQLite tables, covering event subscriptions, notification
 * settings, watchlists, per-user and server-wide achievement state, user profiles and key-value
 * application settings, together with ten unique indexes on them. Up creates every table first and
 * adds the indexes afterwards, because an index needs its table to exist. Down drops the tables in
 * exactly the reverse of their creation order, and each table's indexes go with it. EF Core
 * records the id in the Migration attribute in its history table to decide whether this step still
 * has to run, and the DbContext attribute ties the migration to AppDbContext.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260425170000_ConsolidatedInitialSchema")]
    public partial class ConsolidatedInitialSchema : Migration
    {
        /// <summary>
        /// Each key column carries the Sqlite:Autoincrement annotation, which makes it INTEGER
        /// PRIMARY KEY AUTOINCREMENT, so ids keep rising and are not reused after deletes. Bools
        /// are stored as INTEGER 0 or 1, DateTimes as TEXT and doubles as REAL.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No index is created for this table, so nothing at database level stops two rows for
            // the same user and event type. Only UpdatedAt is nullable.
            migrationBuilder.CreateTable(
                name: "EventSubscriptions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    EventType = table.Column<string>(type: "TEXT", nullable: false),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EventSubscriptions", x => x.Id);
                });

            // Every webhook URL, mute bound, role-id string and pause time is nullable, so a new
            // row needs only UserId, IsProfilePublic, NewChapterScope and CreatedAt. The mute
            // window is two whole-minute integers, and the column type puts no range on them.
            migrationBuilder.CreateTable(
                name: "NotificationSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    GlobalWebhookUrl = table.Column<string>(type: "TEXT", nullable: true),
                    ServerMessageWebhookUrl = table.Column<string>(type: "TEXT", nullable: true),
                    AchievementWebhookUrl = table.Column<string>(type: "TEXT", nullable: true),
                    ServerAchievementWebhookUrl = table.Column<string>(type: "TEXT", nullable: true),
                    ServerAchievementWebhookMuteStartMinutesUtc = table.Column<int>(type: "INTEGER", nullable: true),
                    ServerAchievementWebhookMuteEndMinutesUtc = table.Column<int>(type: "INTEGER", nullable: true),
                    ServerAchievementWebhookRoleIds = table.Column<string>(type: "TEXT", nullable: true),
                    IsProfilePublic = table.Column<bool>(type: "INTEGER", nullable: false),
                    CatchUpAlertsPausedUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PublishingAlertsPausedUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    NewChapterScope = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSeenSeriesId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotificationSettings", x => x.Id);
                });

            // SeriesName is stored as text beside SeriesId. The check, notify and last-file
            // columns and both percentage columns are nullable, so a new watch row can leave them
            // all empty. The threshold is an integer, while the observed read percentage is REAL.
            // No index is created for this table.
            migrationBuilder.CreateTable(
                name: "SeriesWatchlists",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    SeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    SeriesName = table.Column<string>(type: "TEXT", nullable: false),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    WebhookUrl = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastChecked = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastNotified = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastSeenMangaFileId = table.Column<int>(type: "INTEGER", nullable: true),
                    AlertThresholdPercentage = table.Column<int>(type: "INTEGER", nullable: true),
                    LastObservedReadPercentage = table.Column<double>(type: "REAL", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SeriesWatchlists", x => x.Id);
                });

            // Target and achieved values are integers stored with the time earned; the unique
            // (UserId, AchievementKey) index added below limits each user to one row per key.
            migrationBuilder.CreateTable(
                name: "UserAchievements",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    AchievementKey = table.Column<string>(type: "TEXT", nullable: false),
                    MetricType = table.Column<string>(type: "TEXT", nullable: false),
                    TargetValue = table.Column<int>(type: "INTEGER", nullable: false),
                    AchievedValue = table.Column<int>(type: "INTEGER", nullable: false),
                    EarnedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserAchievements", x => x.Id);
                });

            // Holds one CurrentValue per user and metric type, enforced by its unique index; the
            // two activity and backfill timestamps are nullable.
            migrationBuilder.CreateTable(
                name: "UserAchievementMetricStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    MetricType = table.Column<string>(type: "TEXT", nullable: false),
                    CurrentValue = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSourceActivityAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    BackfilledAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserAchievementMetricStates", x => x.Id);
                });

            // Stores a position as a timestamp plus progress id; both are nullable, so a row can
            // exist before any position is recorded. No index is created here.
            migrationBuilder.CreateTable(
                name: "AchievementProcessingCheckpoints",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LastProcessedLastModifiedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastProcessedProgressId = table.Column<int>(type: "INTEGER", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AchievementProcessingCheckpoints", x => x.Id);
                });

            // IsBackfilled is required, while all three timestamps are nullable; its unique index
            // allows one row per user.
            migrationBuilder.CreateTable(
                name: "UserAchievementBackfillStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    IsBackfilled = table.Column<bool>(type: "INTEGER", nullable: false),
                    BackfilledAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastAttemptedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastSourceActivityAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserAchievementBackfillStates", x => x.Id);
                });

            // Has the same columns as UserAchievements minus UserId, so AchievementKey alone is
            // made unique below.
            migrationBuilder.CreateTable(
                name: "ServerAchievements",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AchievementKey = table.Column<string>(type: "TEXT", nullable: false),
                    MetricType = table.Column<string>(type: "TEXT", nullable: false),
                    TargetValue = table.Column<int>(type: "INTEGER", nullable: false),
                    AchievedValue = table.Column<int>(type: "INTEGER", nullable: false),
                    EarnedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServerAchievements", x => x.Id);
                });

            // Holds one CurrentValue per MetricType for the whole server.
            migrationBuilder.CreateTable(
                name: "ServerAchievementMetricStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MetricType = table.Column<string>(type: "TEXT", nullable: false),
                    CurrentValue = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServerAchievementMetricStates", x => x.Id);
                });

            // Stores one StartedAtUtc per (Scope, MetricType) pair through its unique index.
            migrationBuilder.CreateTable(
                name: "AchievementMetricEpochs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Scope = table.Column<string>(type: "TEXT", nullable: false),
                    MetricType = table.Column<string>(type: "TEXT", nullable: false),
                    StartedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AchievementMetricEpochs", x => x.Id);
                });

            // PublicProfileSlug is nullable here, which decides how its unique index behaves.
            migrationBuilder.CreateTable(
                name: "UserProfiles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    PublicProfileSlug = table.Column<string>(type: "TEXT", nullable: true),
                    HideCompletedSeries = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserProfiles", x => x.Id);
                });

            // Value is nullable, so a key can exist with no value, and UpdatedByUserId may be
            // empty.
            migrationBuilder.CreateTable(
                name: "ApplicationSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApplicationSettings", x => x.Id);
                });

            // Index names follow EF Core's IX_Table_Columns pattern, so they match the indexes
            // AppDbContext declares; a different name would appear as a change in the next
            // generated migration.
            migrationBuilder.CreateIndex(
                name: "IX_AchievementMetricEpochs_Scope_MetricType",
                table: "AchievementMetricEpochs",
                columns: new[] { "Scope", "MetricType" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ApplicationSettings_Key",
                table: "ApplicationSettings",
                column: "Key",
                unique: true);

            // Limits each user to a single notification settings row.
            migrationBuilder.CreateIndex(
                name: "IX_NotificationSettings_UserId",
                table: "NotificationSettings",
                column: "UserId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ServerAchievementMetricStates_MetricType",
                table: "ServerAchievementMetricStates",
                column: "MetricType",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ServerAchievements_AchievementKey",
                table: "ServerAchievements",
                column: "AchievementKey",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UserAchievementBackfillStates_UserId",
                table: "UserAchievementBackfillStates",
                column: "UserId",
                unique: true);

            // UserId leads this composite index, so it also serves lookups by UserId alone.
            migrationBuilder.CreateIndex(
                name: "IX_UserAchievementMetricStates_UserId_MetricType",
                table: "UserAchievementMetricStates",
                columns: new[] { "UserId", "MetricType" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UserAchievements_UserId_AchievementKey",
                table: "UserAchievements",
                columns: new[] { "UserId", "AchievementKey" },
                unique: true);

            // SQLite counts each NULL as distinct in a unique index, so any number of profiles may
            // leave the slug NULL, but no two can share a non-null slug.
            migrationBuilder.CreateIndex(
                name: "IX_UserProfiles_PublicProfileSlug",
                table: "UserProfiles",
                column: "PublicProfileSlug",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UserProfiles_UserId",
                table: "UserProfiles",
                column: "UserId",
                unique: true);
        }

        /// <summary>
        /// Dropping a table also drops its indexes, so no DropIndex calls are needed; every row in
        /// these twelve tables is lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ApplicationSettings");

            migrationBuilder.DropTable(
                name: "UserProfiles");

            migrationBuilder.DropTable(
                name: "AchievementMetricEpochs");

            migrationBuilder.DropTable(
                name: "ServerAchievementMetricStates");

            migrationBuilder.DropTable(
                name: "ServerAchievements");

            migrationBuilder.DropTable(
                name: "UserAchievementBackfillStates");

            migrationBuilder.DropTable(
                name: "AchievementProcessingCheckpoints");

            migrationBuilder.DropTable(
                name: "UserAchievementMetricStates");

            migrationBuilder.DropTable(
                name: "UserAchievements");

            migrationBuilder.DropTable(
                name: "SeriesWatchlists");

            migrationBuilder.DropTable(
                name: "NotificationSettings");

            migrationBuilder.DropTable(
                name: "EventSubscriptions");
        }
    }
}
