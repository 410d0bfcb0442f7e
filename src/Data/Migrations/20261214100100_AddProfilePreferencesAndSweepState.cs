/*
 * Adds preference columns to UserProfiles and bookkeeping columns to UserAchievements,
 * NotificationSettings and AchievementProcessingCheckpoints. Every column is either nullable or
 * given a default, so existing rows stay valid without any data copy. Profiles start with SafeMode
 * and SafeModeHideUnrated false and every new text field null. Achievements get EarnedAtPrecision
 * 0, and the new id and timestamps start null. Down drops all eleven columns in the reverse of the
 * order Up added them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KavitaDiscordWeb.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261214100100_AddProfilePreferencesAndSweepState")]
    public partial class AddProfilePreferencesAndSweepState : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Required with default false, so every existing profile starts with SafeMode off.
            migrationBuilder.AddColumn<bool>(
                name: "SafeMode",
                table: "UserProfiles",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Nullable, so a profile can have SafeMode on with no maximum content rating stored.
            migrationBuilder.AddColumn<string>(
                name: "SafeModeMaxContentRating",
                table: "UserProfiles",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "SafeModeHideUnrated",
                table: "UserProfiles",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Stored as TEXT, not as an integer column, and null for existing profiles.
            migrationBuilder.AddColumn<string>(
                name: "DiscordUserId",
                table: "UserProfiles",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TimeZoneId",
                table: "UserProfiles",
                type: "TEXT",
                nullable: true);

            // Both this column and ChangelogSeenVersion start null for every existing profile.
            migrationBuilder.AddColumn<string>(
                name: "WalkthroughSeenKeys",
                table: "UserProfiles",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ChangelogSeenVersion",
                table: "UserProfiles",
                type: "TEXT",
                nullable: true);

            // Required, so the default 0 is written into every existing achievement row.
            migrationBuilder.AddColumn<int>(
                name: "EarnedAtPrecision",
                table: "UserAchievements",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Nullable, so existing notification settings start with no last-seen file recorded.
            migrationBuilder.AddColumn<int>(
                name: "LastSeenMangaFileId",
                table: "NotificationSettings",
                type: "INTEGER",
                nullable: true);

            // The two sweep timestamps are separate nullable columns, so a value can be stored in
            // one while the other stays null.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastIncrementalSweepUtc",
                table: "AchievementProcessingCheckpoints",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "LastFullSweepUtc",
                table: "AchievementProcessingCheckpoints",
                type: "TEXT",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these removes the stored sweep times. If Up runs again, both start null.
            migrationBuilder.DropColumn(
                name: "LastFullSweepUtc",
                table: "AchievementProcessingCheckpoints");

            migrationBuilder.DropColumn(
                name: "LastIncrementalSweepUtc",
                table: "AchievementProcessingCheckpoints");

            migrationBuilder.DropColumn(
                name: "LastSeenMangaFileId",
                table: "NotificationSettings");

            migrationBuilder.DropColumn(
                name: "EarnedAtPrecision",
                table: "UserAchievements");

            migrationBuilder.DropColumn(
                name: "ChangelogSeenVersion",
                table: "UserProfiles");

            migrationBuilder.DropColumn(
                name: "WalkthroughSeenKeys",
                table: "UserProfiles");

            migrationBuilder.DropColumn(
                name: "TimeZoneId",
                table: "UserProfiles");

            migrationBuilder.DropColumn(
                name: "DiscordUserId",
                table: "UserProfiles");

            migrationBuilder.DropColumn(
                name: "SafeModeHideUnrated",
                table: "UserProfiles");

            migrationBuilder.DropColumn(
                name: "SafeModeMaxContentRating",
                table: "UserProfiles");

            migrationBuilder.DropColumn(
                name: "SafeMode",
                table: "UserProfiles");
        }
    }
}
