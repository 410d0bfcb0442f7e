/*
 * Evaluates server-wide achievements. It recomputes every tracked metric through the shared
 * AchievementEngine, saves any changed readings as metric state rows, and adds an award row for
 * each tier the engine returns as pending. EvaluateAndAwardAsync runs that refresh first. It then
 * passes the fresh readings and the keys already awarded to the engine, so earlier awards are part
 * of its input. GetProgressAsync reads the stored metric rows instead and falls back to a full
 * refresh only when a tracked metric has no row yet.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.Achievements;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Awards holds only the awards filed by this call. WasFirstEvaluation is true when no award row
/// existed before the call.
/// </summary>
public sealed record ServerAchievementEvaluationResult(
    IReadOnlyList<AchievementAward> Awards,
    bool WasFirstEvaluation);

public class ServerAchievementService
{
    /// <summary>
    /// Static, so every instance evaluates against the same catalog definitions.
    /// </summary>
    private static readonly AchievementEngine Engine = ServerAchievementCatalog.Engine;

    private readonly KavitaDbContext _kavitaContext;
    private readonly AppDbContext _appContext;
    private readonly ServerTimeZoneService _serverTimeZoneService;
    private readonly SeriesFactsProvider _seriesFacts;
    private readonly MangaBakaFactsProvider _mangaBakaFacts;
    private readonly AchievementEpochStore _epochStore;

    public ServerAchievementService(
        KavitaDbContext kavitaContext,
        AppDbContext appContext,
        ServerTimeZoneService serverTimeZoneService,
        SeriesFactsProvider seriesFacts,
        MangaBakaFactsProvider mangaBakaFacts,
        AchievementEpochStore epochStore)
    {
        _kavitaContext = kavitaContext;
        _appContext = appContext;
        _serverTimeZoneService = serverTimeZoneService;
        _seriesFacts = seriesFacts;
        _mangaBakaFacts = mangaBakaFacts;
        _epochStore = epochStore;
    }

    public async Task<ServerAchievementEvaluationResult> EvaluateAndAwardAsync(CancellationToken cancellationToken = default)
    {
        // Only evaluations file awards; metric state rows are also written by a progress read of
        // the server achievements page, so they cannot tell whether an evaluation ran before.
        var wasFirstEvaluation = !await _appContext.ServerAchievements.AnyAsync(cancellationToken);
        var serverTimeZone = await _serverTimeZoneService.ResolveAsync(cancellationToken);
        var zone = serverTimeZone.Zone;
        // The refresh saves metric state on its own. Awards are then judged on the readings it
        // just computed, not on previously stored values.
        var metrics = await RefreshMetricStatesAsync(zone, cancellationToken);
        var now = DateTime.UtcNow;
        // Converts the current UTC instant to the server's local wall time with an unspecified
        // kind. For example, 23:30 UTC on the 31st in a UTC+2 zone becomes 01:30 on the 1st of the
        // next month.
        var localMonthAnchor = NodaTime.Instant.FromDateTimeUtc(now).InZone(zone).LocalDateTime.ToDateTimeUnspecified();
        var awarded = await _appContext.ServerAchievements
            .Select(a => a.AchievementKey)
            .ToHashSetAsync(StringComparer.Ordinal, cancellationToken);

        var pending = Engine.Evaluate(metrics, awarded, now, localMonthAnchor);
        // With nothing pending, no award rows are written, but the first-evaluation flag is still
        // reported.
        if (pending.Count == 0)
        {
            return new ServerAchievementEvaluationResult([], wasFirstEvaluation);
        }

        foreach (var award in pending)
        {
            // Each row records the tier's target and the value actually reached, which may exceed
            // the target.
            _appContext.ServerAchievements.Add(new ServerAchievement
            {
                AchievementKey = award.AchievementKey,
                MetricType = award.Tier.MetricType,
                TargetValue = award.Tier.TargetValue,
                AchievedValue = award.CurrentValue,
                EarnedAt = award.EarnedAt
            });
        }

        // One save commits every new award together.
        await _appContext.SaveChangesAsync(cancellationToken);
        return new ServerAchievementEvaluationResult(
            pending.Select(award => award.ToAward()).ToList(),
            wasFirstEvaluation);
    }

    public async Task<IReadOnlyList<AchievementProgressItem>> GetProgressAsync(CancellationToken cancellationToken = default)
    {
        var metrics = await GetMetricValuesForProgressAsync(cancellationToken);
        var awarded = await _appContext.ServerAchievements
            .AsNoTracking()
            .Select(a => new EarnedAchievement(a.AchievementKey, a.EarnedAt, EarnedAtPrecision.Exact))
            .ToListAsync(cancellationToken);

        return Engine.BuildProgress(metrics, awarded, DateTime.UtcNow);
    }

    /// <summary>
    /// Resolves the server time zone, then delegates to the zone-taking overload.
    /// </summary>
    public async Task<Dictionary<string, int>> RefreshMetricStatesAsync(CancellationToken cancellationToken = default)
    {
        var serverTimeZone = await _serverTimeZoneService.ResolveAsync(cancellationToken);
        return await RefreshMetricStatesAsync(serverTimeZone.Zone, cancellationToken);
    }

    private async Task<Dictionary<string, int>> RefreshMetricStatesAsync(NodaTime.DateTimeZone zone, CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        // Epochs are ensured only for the engine's forward-only metric types under its scope key,
        // using the current time. They are passed to the metrics through the context.
        var epochs = await _epochStore.EnsureAsync(
            Engine.ScopeKey,
            Engine.ForwardOnlyMetricTypes.ToList(),
            now,
            cancellationToken);
        var context = new MetricContext(_kavitaContext, _appContext)
        {
            TimeZone = zone,
            SeriesFacts = await _seriesFacts.GetAsync(cancellationToken),
            MangaBakaFacts = await _mangaBakaFacts.GetAsync(cancellationToken),
            MetricEpochs = epochs
        };
        var readings = await Engine.ComputeAllMetricsAsync(context, cancellationToken);

        var states = await _appContext.ServerAchievementMetricStates
            .ToDictionaryAsync(state => state.MetricType, StringComparer.Ordinal, cancellationToken);
        var changed = false;
        foreach (var metricType in Engine.TrackedMetricTypes)
        {
            // A metric with no reading is stored as 0.
            var value = readings.GetValueOrDefault(metricType);
            // States are loaded tracked, so editing an existing row is enough for it to be saved.
            if (states.TryGetValue(metricType, out var state))
            {
                // The row is rewritten only when the value differs, so UpdatedAt keeps the time of
                // the last real change.
                if (state.CurrentValue != value)
                {
                    state.CurrentValue = value;
                    state.UpdatedAt = now;
                    changed = true;
                }
                continue;
            }

            _appContext.ServerAchievementMetricStates.Add(new ServerAchievementMetricState
            {
                MetricType = metricType,
                CurrentValue = value,
                UpdatedAt = now
            });
            changed = true;
        }

        // Skips the database round trip when no row was added or changed.
        if (changed)
        {
            await _appContext.SaveChangesAsync(cancellationToken);
        }

        // Returns the full readings dictionary, not just the tracked types that were persisted.
        return readings;
    }

    private async Task<Dictionary<string, int>> GetMetricValuesForProgressAsync(CancellationToken cancellationToken)
    {
        var stored = await _appContext.ServerAchievementMetricStates
            .AsNoTracking()
            .ToDictionaryAsync(state => state.MetricType, state => state.CurrentValue, StringComparer.Ordinal, cancellationToken);
        // Stored values can be stale. They are used as-is once every tracked type has a row.
        if (Engine.TrackedMetricTypes.All(stored.ContainsKey))
        {
            return stored;
        }

        // A single missing tracked row triggers a full recompute, which also writes the missing
        // rows.
        return await RefreshMetricStatesAsync(cancellationToken);
    }
}
