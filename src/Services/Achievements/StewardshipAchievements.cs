/*
 * Declares a static list of stewardship and feat achievement families, each pairing display text
 * and ascending thresholds with a ComputeMetric delegate that queries ctx.Kavita or ctx.App. Byte
 * totals and maxima are computed in the database and converted to whole MiB or GiB by ToUnits.
 * Count metrics return query counts directly, and the clean-run feat returns 1 or 0. Hand-matched
 * series are collected from three override tables and deduplicated in memory. Goal text is built
 * through Fmt, ByteSizeFormatter, CountFormatter or FeatFormatter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using KavitaDiscordWeb.Data;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Achievements;

public static class StewardshipAchievements
{
    private const long BytesPerMiB = 1024L * 1024L;
    private const long BytesPerGiB = 1024L * 1024L * 1024L;

    /// <summary>
    /// Also interpolated into the Clean Sweep goal text, so the stated rule and the query stay in
    /// step when this changes.
    /// </summary>
    private const int CleanRunMinimumFiles = 100;

    /// <summary>
    /// DisplayOrderBase rises by 10 per entry from 1200. Each family's metric is in the unit its
    /// thresholds use. Open shares count only rows with a token and no revocation time, while share
    /// members counts distinct users across all shares, revoked ones included.
    /// </summary>
    public static readonly IReadOnlyList<AchievementFamily> Families = new[]
    {
        new AchievementFamily
        {
            // Thresholds here are whole GiB, so 1024 is 1 TiB and 51200 is 50 TiB.
            CategoryKey = "library_disk_footprint",
            Section = ServerAchievementSections.Stewardship,
            DisplayName = "Shelf Space",
            Emoji = "💽",
            MetricType = "library_disk_gib",
            Formatter = new ByteSizeFormatter(
                "Library Size (On Disk)",
                BytesPerGiB,
                size => $"Hold {size} of comics and books on disk."),
            Thresholds = new[] { 1, 10, 50, 100, 250, 500, 1024, 2048, 5120, 10240, 20480, 51200 },
            KeyPrefix = "server.stewardship.disk-footprint",
            DisplayOrderBase = 1200,
            ComputeMetric = async (ctx, ct) =>
            {
                // The nullable cast lets an empty table come back as null, which then becomes 0.
                var totalBytes = await ctx.Kavita.MangaFiles.AsNoTracking().SumAsync(file => (long?)file.Bytes, ct) ?? 0;
                return ToUnits(totalBytes, BytesPerGiB);
            }
        },
        new AchievementFamily
        {
            CategoryKey = "library_heaviest_file",
            Section = ServerAchievementSections.Stewardship,
            DisplayName = "Heaviest Tome",
            Emoji = "🗿",
            MetricType = "library_largest_file_mib",
            Formatter = new ByteSizeFormatter(
                "Largest Single File",
                BytesPerMiB,
                size => $"Shelve a single file of {size} or more — one omnibus, one archive."),
            Thresholds = new[] { 128, 256, 512, 1024, 2048, 4096 },
            KeyPrefix = "server.stewardship.heaviest-file",
            DisplayOrderBase = 1210,
            ComputeMetric = async (ctx, ct) =>
            {
                // Max over an empty non-nullable sequence throws, so the nullable cast plus ?? 0
                // returns 0 for an empty library. Example: a 700 MiB largest file yields 700,
                // which passes the 512 threshold.
                var largestBytes = await ctx.Kavita.MangaFiles.AsNoTracking().MaxAsync(file => (long?)file.Bytes, ct) ?? 0;
                return ToUnits(largestBytes, BytesPerMiB);
            }
        },
        new AchievementFamily
        {
            CategoryKey = "curation_hand_matched",
            Section = ServerAchievementSections.Stewardship,
            DisplayName = "Hand-Matched",
            Emoji = "✋",
            MetricType = "curation_manual_matches",
            Formatter = new CountFormatter(
                "Series Matched By Hand",
                UnitSingular: "series",
                UnitPlural: "series",
                GoalVerb: "Correct",
                GoalOverride: target =>
                    $"Pin {Fmt(target)} series to the right metadata by hand, where the automatic match was wrong or found nothing at all.",
                GroupDigits: true),
            Thresholds = new[] { 1, 5, 10, 25, 50, 100, 250, 500 },
            KeyPrefix = "server.stewardship.hand-matched",
            DisplayOrderBase = 1220,
            ComputeMetric = (ctx, ct) => HandMatchedSeriesAsync(ctx, ct)
        },
        new AchievementFamily
        {
            CategoryKey = "bookmark_shares_open",
            Section = ServerAchievementSections.Stewardship,
            DisplayName = "Open House",
            Emoji = "🔓",
            MetricType = "bookmark_shares_open",
            Formatter = new CountFormatter(
                "Bookmark Shares Currently Open",
                UnitSingular: "share",
                UnitPlural: "shares",
                GoalVerb: "Keep",
                GoalOverride: target =>
                    $"Have {Fmt(target)} bookmark share links open at once — pages handed to people who have no account here."),
            Thresholds = new[] { 1, 3, 5, 10, 25, 50, 100 },
            KeyPrefix = "server.stewardship.open-shares",
            DisplayOrderBase = 1230,
            ComputeMetric = (ctx, ct) => ctx.App.BookmarkShares
                .AsNoTracking()
                .CountAsync(share => share.ShareToken != null && share.RevokedUtc == null, ct)
        },
        new AchievementFamily
        {
            CategoryKey = "bookmark_share_members",
            Section = ServerAchievementSections.Stewardship,
            DisplayName = "Word of Mouth",
            Emoji = "🗣️",
            MetricType = "bookmark_share_members",
            Formatter = new CountFormatter(
                "Members Who Have Shared a Bookmark",
                UnitSingular: "member",
                UnitPlural: "members",
                GoalVerb: "Reach",
                GoalOverride: target => $"Have {Fmt(target)} different members share a bookmark out of the library."),
            Thresholds = new[] { 1, 2, 3, 5, 10, 25 },
            KeyPrefix = "server.stewardship.share-members",
            DisplayOrderBase = 1240,
            ComputeMetric = (ctx, ct) => ctx.App.BookmarkShares
                .AsNoTracking()
                .Select(share => share.UserId)
                .Distinct()
                .CountAsync(ct)
        },
        new AchievementFamily
        {
            CategoryKey = "ingest_files_sorted",
            Section = ServerAchievementSections.Feats,
            GroupName = "Stewardship",
            DisplayName = "Sorted the Pile",
            Emoji = "📦",
            MetricType = "feat_ingest_files_imported",
            Formatter = new CountFormatter(
                "Files Imported Through Ingest",
                UnitSingular: "file",
                UnitPlural: "files",
                GoalVerb: "Sort",
                GoalOverride: target => $"Take {Fmt(target)} loose files out of a staging folder and put them on a shelf where they belong.",
                GroupDigits: true),
            Thresholds = new[] { 10, 50, 100, 500, 1000, 5000, 10000 },
            KeyPrefix = "server.stewardship.files-sorted",
            DisplayOrderBase = 1250,
            IsFeatOfStrength = true,
            ComputeMetric = (ctx, ct) => ctx.App.LibraryIngestProcessingRecords
                .AsNoTracking()
                .CountAsync(record => record.Outcome == "imported", ct)
        },
        new AchievementFamily
        {
            CategoryKey = "ingest_space_reclaimed",
            Section = ServerAchievementSections.Feats,
            GroupName = "Stewardship",
            DisplayName = "Reclaimed",
            Emoji = "♻️",
            MetricType = "feat_ingest_space_reclaimed_mib",
            Formatter = new ByteSizeFormatter(
                "Disk Handed Back By Ingest",
                BytesPerMiB,
                size => $"Give {size} of disk back by re-encoding files on the way in."),
            Thresholds = new[] { 100, 512, 1024, 5120, 10240, 51200, 102400, 524288 },
            KeyPrefix = "server.stewardship.reclaimed",
            DisplayOrderBase = 1260,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) =>
            {
                // Only positive savings are summed, so a record where re-encoding grew the file
                // cannot reduce the total. Example: records of 300 MiB and -50 MiB count as 300
                // MiB.
                var savedBytes = await ctx.App.LibraryIngestProcessingRecords
                    .AsNoTracking()
                    .Where(record => record.SpaceSavedBytes > 0)
                    .SumAsync(record => (long?)record.SpaceSavedBytes, ct) ?? 0;
                return ToUnits(savedBytes, BytesPerMiB);
            }
        },
        new AchievementFamily
        {
            CategoryKey = "ingest_clean_run",
            Section = ServerAchievementSections.Feats,
            GroupName = "Stewardship",
            DisplayName = "Clean Sweep",
            Emoji = "🧽",
            MetricType = "feat_ingest_clean_run",
            Formatter = FeatFormatter(
                "Clean Sweep",
                $"Finish one import run of {CleanRunMinimumFiles} files or more with nothing failed and " +
                "nothing left in conflict."),
            Thresholds = new[] { 1 },
            KeyPrefix = "server.stewardship.clean-sweep",
            DisplayOrderBase = 1270,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) =>
            {
                // One qualifying run is enough, which matches the single threshold of 1. A
                // completed run with 100 processed, 0 failed and 0 conflicted qualifies, while 99
                // processed does not.
                var any = await ctx.App.LibraryIngestImportRuns
                    .AsNoTracking()
                    .AnyAsync(run =>
                        run.Status == "completed"
                        && run.FilesProcessed >= CleanRunMinimumFiles
                        && run.FilesFailed == 0
                        && run.FilesConflicted == 0, ct);
                return any ? 1 : 0;
            }
        }
    };

    /// <summary>
    /// Loads the series ids from the three override tables one after another on the same context,
    /// because a DbContext cannot run queries concurrently. Distinct makes a series overridden in
    /// several sources count once. Example: {1, 2}, {2} and {3} give 3.
    /// </summary>
    private static async Task<int> HandMatchedSeriesAsync(MetricContext ctx, CancellationToken ct)
    {
        var mangaBaka = await ctx.App.SeriesMangaBakaOverrides
            .AsNoTracking()
            .Select(item => item.KavitaSeriesId)
            .ToListAsync(ct);
        var comicsOrg = await ctx.App.SeriesComicsOrgOverrides
            .AsNoTracking()
            .Select(item => item.KavitaSeriesId)
            .ToListAsync(ct);
        var cvDump = await ctx.App.CvDumpSeriesOverrides
            .AsNoTracking()
            .Select(item => item.KavitaSeriesId)
            .ToListAsync(ct);

        return mangaBaka.Concat(comicsOrg).Concat(cvDump).Distinct().Count();
    }

    /// <summary>
    /// Integer division truncates, so 1.9 GiB counts as 1. The result is clamped to int.MaxValue,
    /// and zero or negative byte counts give 0.
    /// </summary>
    private static int ToUnits(long bytes, long unitBytes)
    {
        return bytes > 0 ? (int)Math.Min(int.MaxValue, bytes / unitBytes) : 0;
    }

    /// <summary>
    /// The invariant culture with N0 gives grouped digits with no decimals, so 1000 renders as
    /// "1,000" whatever the server locale.
    /// </summary>
    private static string Fmt(int value)
    {
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds a DelegateFormatter whose first two delegates show "Earned" for any value of 1 or
    /// more and ignore the target, while the third returns the fixed goal text regardless of its
    /// argument.
    /// </summary>
    private static MetricFormatter FeatFormatter(string displayName, string goal)
    {
        return new DelegateFormatter(
            displayName,
            value => value >= 1 ? "Earned" : "Not yet",
            (current, _) => current >= 1 ? "Earned" : "Not yet",
            _ => goal);
    }
}
