using KavitaDiscordWeb.Data;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace KavitaDiscordWeb.Services.Achievements;

// Everything a metric needs, with caller-supplied database handles (metrics
// never create their own contexts). User-keyed metrics bind a user; catalog-
// and library-level metrics run with a null user.
public sealed record MetricContext(
  KavitaDbContext Kavita,
  AppDbContext App,
  int? UserId = null)
{
  /// <summary>
  /// Per-instance caches. A `with` copy of this record carries any already-loaded values, and they
  /// also take part in record equality.
  /// </summary>
  private UserProgressSnapshot? _progress;
  private CommunityProgressSnapshot? _communityProgress;
  private IReadOnlySet<int>? _completedVolumeIds;

  /// <summary>
  /// Loaded on the first call and reused afterwards, so later database changes are not seen through
  /// this context. Metrics share both database contexts, and EF Core contexts do not allow
  /// concurrent queries.
  /// </summary>
  public async ValueTask<UserProgressSnapshot> ProgressAsync(CancellationToken ct)
    => _progress ??= await UserProgressSnapshot.LoadAsync(this, ct);

  // Loaded once per context and shared by every metric that reads it.
  public async ValueTask<CommunityProgressSnapshot> CommunityProgressAsync(CancellationToken ct)
    => _communityProgress ??= await CommunityProgressSnapshot.LoadAsync(this, ct);

  // Distinct completed volume ids, loaded once per context.
  public async ValueTask<IReadOnlySet<int>> CompletedVolumeIdsAsync(CancellationToken ct)
    => _completedVolumeIds ??= await AchievementMetrics.LoadCompletedVolumeIdsAsync(this, ct);

  /// <summary>
  /// Defaults to UTC when the caller supplies no zone.
  /// </summary>
  public DateTimeZone TimeZone { get; init; } = DateTimeZone.Utc;

  // Per-series catalog figures, keyed by series id.
  public IReadOnlyDictionary<int, SeriesCatalogStat> SeriesCatalogStats { get; set; } =
    new Dictionary<int, SeriesCatalogStat>();

  /// <summary>
  /// Defaults to an empty index, so metrics can look up any series id without a null check.
  /// </summary>
  public IReadOnlyDictionary<int, SeriesFacts> SeriesFacts { get; set; } = SeriesFactsIndex.Empty;

  // Series-level shape indexes, keyed by series id; empty unless supplied.
  public IReadOnlyDictionary<int, SeriesFeatShape> SeriesFeatShapes { get; set; } = SeriesFeatIndex.Empty;

  public IReadOnlyDictionary<int, MangaBakaFacts> MangaBakaFacts { get; set; } = MangaBakaFactsIndex.Empty;

  // Epochs of forward-only metrics, keyed by metric type (AchievementEpochStore).
  public IReadOnlyDictionary<string, DateTime> MetricEpochs { get; set; } =
    new Dictionary<string, DateTime>(StringComparer.Ordinal);

  // The epoch for a forward-only metric. Epochs are loaded/stamped by the
  // evaluating service before computing; a missing entry is a wiring bug, not
  // a legitimate "no epoch" state, so it fails loudly rather than defaulting.
  public DateTime RequireEpoch(string metricType) =>
    MetricEpochs.TryGetValue(metricType, out var epoch)
      ? epoch
      : throw new InvalidOperationException(
        $"No epoch loaded for forward-only metric '{metricType}'. " +
        "The evaluating service must stamp and load epochs (AchievementEpochStore) before computing metrics.");
}
