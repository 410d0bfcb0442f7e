/*
 * Computes a user's reading metrics from the Kavita and app databases, stores them as per-metric
 * state rows, and files the achievement tiers the shared engine reports as due.
 * EvaluateAndAwardAsync refreshes metrics through RefreshMetricStatesAsync, which also stamps the
 * user's evaluation state. On a user's first evaluation, awards are dated from reconstructed
 * timelines; on later ones they are dated live, and the result marks which awards count as news.
 * GetProgressAsync reuses persisted metric values while they are fresh, otherwise refreshes them,
 * and files any tiers already due before building progress. RedateRecordedAwardsAsync replaces
 * evaluation-time dates with the instants the targets were crossed.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.Achievements;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace KavitaDiscordWeb.Services;

public class ReadingAchievementService
{
    /// <summary>
    /// One engine instance from the catalog serves every service instance, so its tiers, tracked
    /// metric types and scope key are the same for all users.
    /// </summary>
    private static readonly AchievementEngine Engine = UserAchievementCatalog.Engine;

    /// <summary>
    /// The key is not scoped to a user, so every user evaluated in this process shares one cached
    /// catalog-stats dictionary until it expires.
    /// </summary>
    private const string SeriesCatalogStatsCacheKey = "achievements.series_feat.catalog_stats";
    private static readonly TimeSpan SeriesCatalogStatsCacheDuration = TimeSpan.FromHours(6);

    // How long a progress read may reuse the persisted values instead of recomputing.
    private static readonly TimeSpan ProgressFreshness = TimeSpan.FromMinutes(5);

    // On a user's first evaluation, only crossings this recent count as news rather than history.
    internal static readonly TimeSpan FirstEvaluationGrace = TimeSpan.FromHours(24);

    private readonly KavitaDbContext _kavitaContext;
    private readonly AppDbContext _appContext;
    private readonly MangaBakaMetadataService _mangaBakaMetadata;
    private readonly ServerTimeZoneService _serverTimeZoneService;
    private readonly SeriesFactsProvider _seriesFacts;
    private readonly SeriesFeatShapeProvider _seriesFeatShapes;
    private readonly MangaBakaFactsProvider _mangaBakaFacts;
    private readonly AchievementEpochStore _epochStore;
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<ReadingAchievementService> _logger;

    public ReadingAchievementService(
        KavitaDbContext kavitaContext,
        AppDbContext appContext,
        MangaBakaMetadataService mangaBakaMetadata,
        ServerTimeZoneService serverTimeZoneService,
        SeriesFactsProvider seriesFacts,
        SeriesFeatShapeProvider seriesFeatShapes,
        MangaBakaFactsProvider mangaBakaFacts,
        AchievementEpochStore epochStore,
        IMemoryCache memoryCache,
        ILogger<ReadingAchievementService> logger)
    {
        _kavitaContext = kavitaContext;
        _appContext = appContext;
        _mangaBakaMetadata = mangaBakaMetadata;
        _serverTimeZoneService = serverTimeZoneService;
        _seriesFacts = seriesFacts;
        _seriesFeatShapes = seriesFeatShapes;
        _mangaBakaFacts = mangaBakaFacts;
        _epochStore = epochStore;
        _memoryCache = memoryCache;
        _logger = logger;
    }

    /// <summary>
    /// The previous evaluation state must be read before RefreshMetricStatesAsync runs. The refresh
    /// fills FirstEvaluatedAtUtc, so reading it afterwards would never report a first evaluation.
    /// </summary>
    public async Task<AchievementEvaluationResult> EvaluateAndAwardAsync(int userId, CancellationToken cancellationToken = default)
    {
        var previousEvaluation = await _appContext.UserAchievementEvaluationStates
            .AsNoTracking()
            .Where(state => state.UserId == userId)
            .Select(state => new { state.FirstEvaluatedAtUtc, state.LastEvaluatedAtUtc })
            .FirstOrDefaultAsync(cancellationToken);
        // True both when no state row exists and when a row exists whose FirstEvaluatedAtUtc is
        // still null.
        var isFirstEvaluation = previousEvaluation?.FirstEvaluatedAtUtc is null;
        // Null on a first evaluation, which makes IsNews fall back to the grace window instead of
        // comparing with a prior run.
        DateTime? previousEvaluationAtUtc = isFirstEvaluation ? null : previousEvaluation?.LastEvaluatedAtUtc;

        var (metrics, zone, context) = await RefreshMetricStatesAsync(userId, cancellationToken);
        var now = DateTime.UtcNow;

        // The first evaluation backfills from Kavita's own history, pinned to the instant each
        // target was crossed. Every later evaluation is strictly forward.
        var earnedKeys = await _appContext.UserAchievements
            .Where(a => a.UserId == userId)
            .Select(a => a.AchievementKey)
            .ToHashSetAsync(StringComparer.Ordinal, cancellationToken);
        // Backfill needs every metric timeline, which costs a full reconstruction. Later runs skip
        // it and date awards live.
        var dating = isFirstEvaluation
            ? AwardDating.Backfill(await Engine.ComputeAllTimelinesAsync(context, cancellationToken))
            : AwardDating.Live;

        // Passes both the UTC instant and the current time in the user's zone. The already-earned
        // keys keep tiers from being filed twice.
        var pending = Engine.Evaluate(metrics, earnedKeys, now, KavitaTime.NowIn(zone), dating);

        // The metric and evaluation states were already saved by the refresh, so an empty result
        // still moves LastEvaluatedAtUtc forward.
        if (pending.Count == 0)
        {
            return new AchievementEvaluationResult(
                Array.Empty<AchievementAward>(), isFirstEvaluation, Array.Empty<AchievementAward>());
        }

        foreach (var award in pending)
        {
            _appContext.UserAchievements.Add(ToEntity(userId, award));
        }

        // All new awards are inserted in a single save, after every entity has been added.
        await _appContext.SaveChangesAsync(cancellationToken);

        var awards = pending.Select(award => award.ToAward()).ToList();

        // The first list holds every award filed now; the last holds only the subset IsNews
        // accepts.
        return new AchievementEvaluationResult(
            awards,
            isFirstEvaluation,
            awards.Where(award => IsNews(award, previousEvaluationAtUtc, now)).ToList());
    }

    /// <summary>
    /// Whether an award is something the reader just experienced rather than something they
    /// were credited for after the fact. Only awards dated to their actual crossing qualify;
    /// without an earlier evaluation, only those crossed within the grace window.
    /// </summary>
    internal static bool IsNews(AchievementAward award, DateTime? previousEvaluationAtUtc, DateTime nowUtc)
    {
        // Awards whose precision is anything but Computed, such as Recorded, are never news,
        // whatever their date.
        if (award.Precision != EarnedAtPrecision.Computed)
            return false;

        // For example, with the previous evaluation at 10:00 and an award crossed at 10:30, the
        // award is news. On a first evaluation at 12:00, a crossing 23 hours earlier is within 24
        // hours and is news, while one 25 hours earlier is not.
        return previousEvaluationAtUtc is { } previous
            ? award.EarnedAt >= previous
            : nowUtc - award.EarnedAt <= FirstEvaluationGrace;
    }

    /// <summary>
    /// Pins earned-at to when each reader's target was actually crossed, replacing evaluation
    /// time for awards still only recorded. Returns how many awards were re-dated and marks the
    /// user's dating as current.
    /// </summary>
    public async Task<int> RedateRecordedAwardsAsync(int userId, CancellationToken cancellationToken = default)
    {
        // These entities are tracked, so TryRedate's changes to them are written by the save
        // below.
        var undated = await _appContext.UserAchievements
            .Where(a => a.UserId == userId && a.EarnedAtPrecision == EarnedAtPrecision.Recorded)
            .ToListAsync(cancellationToken);
        var state = await _appContext.UserAchievementEvaluationStates
            .FirstOrDefaultAsync(s => s.UserId == userId, cancellationToken);
        // With nothing to re-date, the state row is still stamped with the catalog's dating
        // version. With no state row at all, nothing is saved.
        if (undated.Count == 0)
        {
            if (state is not null)
            {
                state.DatingVersion = UserAchievementCatalog.DatingVersion;
                await _appContext.SaveChangesAsync(cancellationToken);
            }
            return 0;
        }

        // Builds the same context as an evaluation so that the timelines match what a first
        // evaluation would backfill.
        var zone = await ResolveUserZoneAsync(userId, cancellationToken);
        var context = await BuildMetricContextAsync(userId, zone, cancellationToken);
        var timelines = await Engine.ComputeAllTimelinesAsync(context, cancellationToken);
        var now = DateTime.UtcNow;

        var dated = 0;
        foreach (var award in undated)
        {
            if (TryRedate(award, timelines, now))
                dated++;
        }

        // The marker is set even when some awards could not be dated.
        if (state is not null)
            state.DatingVersion = UserAchievementCatalog.DatingVersion;
        await _appContext.SaveChangesAsync(cancellationToken);
        return dated;
    }

    internal static bool TryRedate(
        UserAchievement award, IReadOnlyDictionary<string, MetricTimeline> timelines, DateTime nowUtc)
    {
        // Returns false when the metric has no timeline, when the timeline has no crossing for
        // this target, or when the crossing lies after now. In each case the award keeps its
        // recorded date and precision.
        if (!timelines.TryGetValue(award.MetricType, out var timeline)
            || timeline.CrossingAt(award.TargetValue) is not { } crossedAt
            || crossedAt > nowUtc)
        {
            return false;
        }
        award.EarnedAt = crossedAt;
        // Precision comes from the timeline, so a re-dated award is not necessarily marked
        // Computed.
        award.EarnedAtPrecision = timeline.Precision;
        return true;
    }

    public async Task<IReadOnlyList<AchievementProgressItem>> GetProgressAsync(int userId, CancellationToken cancellationToken = default)
    {
        // Either persisted values or freshly recomputed ones, depending on how recent the last
        // evaluation is.
        var metrics = await GetMetricValuesForProgressAsync(userId, cancellationToken);

        var earned = await EnsureEarnedTiersRecordedAsync(userId, metrics, cancellationToken);

        // The earned list may now include tiers just filed, so progress never shows a due tier as
        // unearned.
        return Engine.BuildProgress(metrics, earned, DateTime.UtcNow);
    }

    /// <summary>
    /// Yields null both when the user has no state row and, through the nullable cast, without
    /// throwing.
    /// </summary>
    public Task<DateTime?> GetLastEvaluatedAtUtcAsync(int userId, CancellationToken cancellationToken = default)
        => _appContext.UserAchievementEvaluationStates
            .AsNoTracking()
            .Where(state => state.UserId == userId)
            .Select(state => (DateTime?)state.LastEvaluatedAtUtc)
            .FirstOrDefaultAsync(cancellationToken);

    private async Task<IReadOnlyList<EarnedAchievement>> EnsureEarnedTiersRecordedAsync(
        int userId, IReadOnlyDictionary<string, int> metrics, CancellationToken cancellationToken)
    {
        var earned = await _appContext.UserAchievements
            .AsNoTracking()
            .Where(a => a.UserId == userId)
            .Select(a => new EarnedAchievement(a.AchievementKey, a.EarnedAt, a.EarnedAtPrecision))
            .ToListAsync(cancellationToken);

        // Ordinal comparison matches the set EvaluateAndAwardAsync builds from the same keys.
        var earnedKeys = earned.Select(a => a.AchievementKey).ToHashSet(StringComparer.Ordinal);

        // Only file tiers when something new is due; otherwise the stored awards stand as they are.
        var now = DateTime.UtcNow;
        // This cheap check passes no local time and no dating. It receives a copy of the key set,
        // so earnedKeys reaches the second Evaluate call exactly as it was read.
        if (Engine.Evaluate(metrics, new HashSet<string>(earnedKeys, StringComparer.Ordinal), now, null, null).Count == 0)
        {
            return earned;
        }

        // Pinned to when each target was actually crossed, the same reconstruction the first
        // evaluation backfills.
        var zone = await ResolveUserZoneAsync(userId, cancellationToken);
        var context = await BuildMetricContextAsync(userId, zone, cancellationToken);
        var dating = AwardDating.Backfill(await Engine.ComputeAllTimelinesAsync(context, cancellationToken));
        var pending = Engine.Evaluate(
            metrics,
            earnedKeys,
            now,
            KavitaTime.NowIn(zone),
            dating);
        foreach (var award in pending)
        {
            _appContext.UserAchievements.Add(ToEntity(userId, award));
        }

        // Displaying progress must not fail because a concurrent request filed the same tier
        // already; re-reading settles whichever write won.
        try
        {
            await _appContext.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException)
        {
            // Clearing drops the failed inserts from the tracker, so a later save on this context
            // does not retry them.
            _appContext.ChangeTracker.Clear();
        }

        // Re-reading returns whatever the database now holds, including rows that a competing
        // request wrote.
        return await _appContext.UserAchievements
            .AsNoTracking()
            .Where(a => a.UserId == userId)
            .Select(a => new EarnedAchievement(a.AchievementKey, a.EarnedAt, a.EarnedAtPrecision))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Gathers the catalog-wide inputs the engine's metrics read, alongside both database contexts,
    /// the user id and the user's zone.
    /// </summary>
    private async Task<MetricContext> BuildMetricContextAsync(int userId, NodaTime.DateTimeZone zone, CancellationToken cancellationToken)
    {
        var context = new MetricContext(_kavitaContext, _appContext, userId) { TimeZone = zone };

        context.SeriesCatalogStats = await GetSeriesCatalogStatsAsync(cancellationToken);

        context.SeriesFacts = await _seriesFacts.GetAsync(cancellationToken);

        context.SeriesFeatShapes = await _seriesFeatShapes.GetAsync(cancellationToken);

        context.MangaBakaFacts = await _mangaBakaFacts.GetAsync(cancellationToken);

        // The engine's scope key, its forward-only metric types and the current time go to the
        // epoch store, and its result becomes the context's epochs.
        context.MetricEpochs = await _epochStore.EnsureAsync(
            Engine.ScopeKey,
            Engine.ForwardOnlyMetricTypes.ToList(),
            DateTime.UtcNow,
            cancellationToken);

        return context;
    }

    // The user's profile time zone when known, else the server zone.
    private async Task<NodaTime.DateTimeZone> ResolveUserZoneAsync(int userId, CancellationToken cancellationToken)
    {
        // Null when the user has no profile row; UserTimeZone.IsKnown then decides whether a
        // usable zone id was found.
        var preferenceZoneId = await _appContext.UserProfiles
            .Where(profile => profile.UserId == userId)
            .Select(profile => profile.TimeZoneId)
            .FirstOrDefaultAsync(cancellationToken);

        if (UserTimeZone.IsKnown(preferenceZoneId))
            return UserTimeZone.Resolve(preferenceZoneId);

        // Server zone fallback, used for a missing profile, a null id or an id that is not known.
        return (await _serverTimeZoneService.ResolveAsync(cancellationToken)).Zone;
    }

    /// <summary>
    /// Whether a stored progress snapshot can be returned without recomputing. Recompute when the
    /// user has never been evaluated, a metric was added after the last evaluation, or the
    /// snapshot has aged out; otherwise tier notifications lag reading and new metrics run dark.
    /// </summary>
    internal static bool IsProgressCacheUsable(DateTime? lastEvaluatedAtUtc, DateTime nowUtc, bool hasEveryTrackedMetric)
        => hasEveryTrackedMetric
           && lastEvaluatedAtUtc is { } evaluatedAt
           && nowUtc - evaluatedAt < ProgressFreshness;

    /// <summary>
    /// For example, with an evaluation 3 minutes ago and every tracked metric persisted, the stored
    /// values are returned. At exactly 5 minutes the comparison is strict, so the metrics are
    /// recomputed.
    /// </summary>
    private async Task<Dictionary<string, int>> GetMetricValuesForProgressAsync(int userId, CancellationToken cancellationToken)
    {
        var lastEvaluatedAtUtc = await GetLastEvaluatedAtUtcAsync(userId, cancellationToken);

        var persisted = await _appContext.UserAchievementMetricStates
            .AsNoTracking()
            .Where(state => state.UserId == userId)
            .ToDictionaryAsync(state => state.MetricType, state => state.CurrentValue, StringComparer.Ordinal, cancellationToken);

        // Any tracked metric without a persisted row forces a recompute, even within the freshness
        // window.
        if (IsProgressCacheUsable(
                lastEvaluatedAtUtc,
                DateTime.UtcNow,
                Engine.TrackedMetricTypes.All(persisted.ContainsKey)))
        {
            return persisted;
        }

        // The refresh also resets LastEvaluatedAtUtc, which restarts the freshness window for
        // later progress reads.
        var (metrics, _, _) = await RefreshMetricStatesAsync(userId, cancellationToken);
        return metrics;
    }

    public async Task<(Dictionary<string, int> Metrics, NodaTime.DateTimeZone Zone, MetricContext Context)> RefreshMetricStatesAsync(
        int userId,
        CancellationToken cancellationToken = default)
    {
        var zone = await ResolveUserZoneAsync(userId, cancellationToken);
        var context = await BuildMetricContextAsync(userId, zone, cancellationToken);
        var metrics = await Engine.ComputeAllMetricsAsync(context, cancellationToken);

        var now = DateTime.UtcNow;
        var existing = await _appContext.UserAchievementMetricStates
            .Where(state => state.UserId == userId)
            .ToDictionaryAsync(state => state.MetricType, StringComparer.Ordinal, cancellationToken);

        // Iterates the tracked types rather than the computed keys. A tracked type the engine did
        // not return is stored as 0.
        foreach (var metricType in Engine.TrackedMetricTypes)
        {
            var value = metrics.GetValueOrDefault(metricType);

            if (existing.TryGetValue(metricType, out var state))
            {
                // UpdatedAt moves only when the value changes, so it reflects the last change
                // rather than the last check.
                if (state.CurrentValue != value)
                {
                    state.CurrentValue = value;
                    state.UpdatedAt = now;
                }

                continue;
            }

            _appContext.UserAchievementMetricStates.Add(new UserAchievementMetricState
            {
                UserId = userId,
                MetricType = metricType,
                CurrentValue = value,
                UpdatedAt = now
            });
        }

        var evaluationState = await _appContext.UserAchievementEvaluationStates
            .FirstOrDefaultAsync(state => state.UserId == userId, cancellationToken);

        // A new state row starts at the current dating version, with first and last evaluation
        // both set to now.
        if (evaluationState is null)
        {
            _appContext.UserAchievementEvaluationStates.Add(new UserAchievementEvaluationState
            {
                UserId = userId,
                FirstEvaluatedAtUtc = now,
                LastEvaluatedAtUtc = now,
                DatingVersion = UserAchievementCatalog.DatingVersion
            });
        }
        else
        {
            // The null-coalescing assignment keeps the original first-evaluation time once it is
            // set.
            evaluationState.FirstEvaluatedAtUtc ??= now;
            evaluationState.LastEvaluatedAtUtc = now;
        }

        // One save writes both the metric states and the evaluation state.
        await _appContext.SaveChangesAsync(cancellationToken);

        return (metrics, zone, context);
    }

    /// <summary>
    /// AchievedValue records the metric value at filing time, which can exceed the tier's target.
    /// </summary>
    private static UserAchievement ToEntity(int userId, PendingAward award)
        => new()
        {
            UserId = userId,
            AchievementKey = award.AchievementKey,
            MetricType = award.Tier.MetricType,
            TargetValue = award.Tier.TargetValue,
            AchievedValue = award.CurrentValue,
            EarnedAt = award.EarnedAt,
            EarnedAtPrecision = award.Precision
        };

    private async Task<IReadOnlyDictionary<int, SeriesCatalogStat>> GetSeriesCatalogStatsAsync(CancellationToken cancellationToken)
    {
        // A cached entry of null is treated as a miss and rebuilt.
        if (_memoryCache.TryGetValue(SeriesCatalogStatsCacheKey, out IReadOnlyDictionary<int, SeriesCatalogStat>? cached) && cached is not null)
            return cached;

        var ids = MangaSeriesFeats.MangaBakaIds;
        var stats = new Dictionary<int, SeriesCatalogStat>();

        // With no ids, an empty dictionary is still cached for the full six hours.
        if (ids.Count > 0)
        {
            var metadataById = await _mangaBakaMetadata.GetSeriesByIdsAsync(ids, null, cancellationToken);

            foreach (var (id, metadata) in metadataById)
            {
                // Ids missing from the metadata result get no entry, while unparsable counts
                // become 0.
                stats[id] = new SeriesCatalogStat(
                    ParseLeadingInt(metadata.FinalVolume),
                    ParseLeadingInt(metadata.TotalChapters),
                    metadata.Status);
            }
        }

        _memoryCache.Set(SeriesCatalogStatsCacheKey, (IReadOnlyDictionary<int, SeriesCatalogStat>)stats, SeriesCatalogStatsCacheDuration);
        return stats;
    }

    /// <summary>
    /// Reads only the digits before the first non-digit character. For example, "12 (ongoing)"
    /// gives 12. Inputs such as " 12" or "-3" start with a non-digit and give 0, as do values too
    /// large for int and digits int.TryParse rejects.
    /// </summary>
    private static int ParseLeadingInt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0;

        var digits = new string(value.TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;
    }
}
