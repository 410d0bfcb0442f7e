using System.Globalization;
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Evaluation logic for the achievement system. Metric computation is
/// delegated to the families; the engine itself only expands tiers, decides
/// which are due and shapes the progress view.
/// </summary>
public sealed class AchievementEngine
{
    private readonly IReadOnlyList<AchievementFamily> _families;
    private readonly IReadOnlyList<AchievementTier> _tiers;
    private readonly IReadOnlyList<IReadOnlyList<AchievementTier>> _categories;

    public AchievementEngine(IEnumerable<AchievementFamily> families, string scopeKey = "server")
    {
        _families = families.ToList();
        ScopeKey = scopeKey;
        Validate(_families);
        _tiers = ExpandTiers(_families);
        // Categories are ordered by their earliest tier's DisplayOrder and hold their tiers in
        // ascending tier number. BuildProgress relies on this, reading tiers[0] as the first tier
        // and indexing by tier count.
        _categories = _tiers
            .GroupBy(tier => tier.CategoryKey, StringComparer.Ordinal)
            .OrderBy(group => group.Min(tier => tier.DisplayOrder))
            .Select(group => (IReadOnlyList<AchievementTier>)group.OrderBy(tier => tier.Tier).ToList())
            .ToList();
        TrackedMetricTypes = _families.Select(family => family.MetricType).ToHashSet(StringComparer.Ordinal);
        MetricComputers = _families.ToDictionary(
            family => family.MetricType,
            family => family.ComputeMetric,
            StringComparer.Ordinal);

        // A datable family either accumulates an event timeline or
        // high-waters milestones; validation rejects a family that sets
        // both. Families with an event timeline also make up
        // `CumulativeMetricTypes`; milestone families take the high-water
        // projection (`MetricTimeline.FromMilestones`).
        TimelineComputers = _families
            .Where(family => family.IsDatable)
            .ToDictionary(
                family => family.MetricType,
                BuildTimelineComputer,
                StringComparer.Ordinal);
        CumulativeMetricTypes = _families
            .Where(family => family.ComputeTimeline is not null)
            .Select(family => family.MetricType)
            .ToHashSet(StringComparer.Ordinal);

        ForwardOnlyMetricTypes = _families
            .Where(family => family.IsForwardOnly)
            .Select(family => family.MetricType)
            .ToHashSet(StringComparer.Ordinal);
    }

    public string ScopeKey { get; }

    /// <summary>
    /// The metric types a family declared forward-only: a newcomer is aligned
    /// to "from now" rather than assumed to precede the level they arrived at.
    /// Derived from the families rather than restated by callers, so the
    /// declared level and the computed float can never drift apart.
    /// </summary>
    public IReadOnlySet<string> ForwardOnlyMetricTypes { get; }

    private static Func<MetricContext, CancellationToken, Task<MetricTimeline>> BuildTimelineComputer(
        AchievementFamily family)
    {
        if (family.ComputeTimeline is { } computeEvents)
        {
            return async (ctx, ct) =>
            {
                var events = await computeEvents(ctx, ct);
                return new MetricTimeline(events, family.DatingPrecision);
            };
        }

        // Validation allows only one of the two computers, and this is reached only for datable
        // families without an event timeline, so ComputeMilestones is expected to be set here.
        var computeMilestones = family.ComputeMilestones!;
        return async (ctx, ct) =>
        {
            var milestones = await computeMilestones(ctx, ct);
            return MetricTimeline.FromMilestones(milestones, family.DatingPrecision);
        };
    }

    public IReadOnlySet<string> TrackedMetricTypes { get; }

    /// <summary>
    /// The current-value computer of each tracked metric, keyed by metric type.
    /// </summary>
    public IReadOnlyDictionary<string, Func<MetricContext, CancellationToken, Task<int>>> MetricComputers { get; }

    /// <summary>
    /// Dated timeline computers for the datable metric families, keyed by
    /// metric type.
    /// </summary>
    public IReadOnlyDictionary<string, Func<MetricContext, CancellationToken, Task<MetricTimeline>>> TimelineComputers { get; }

    /// <summary>
    /// Metric types whose underlying value only accumulates — every unit of
    /// it traces to one discrete event with a date. High-water metrics are
    /// measured against the library's *current* contents, which can shrink,
    /// so only these accumulating metrics may write a level that is lower
    /// than what was stored.
    /// </summary>
    public IReadOnlySet<string> CumulativeMetricTypes { get; }

    public async Task<Dictionary<string, int>> ComputeAllMetricsAsync(MetricContext context, CancellationToken cancellationToken)
    {
        var values = new Dictionary<string, int>(StringComparer.Ordinal);
        // Metrics are computed one after another, not in parallel, which keeps the shared context
        // from being used concurrently.
        foreach (var (metricType, compute) in MetricComputers)
        {
            values[metricType] = await compute(context, cancellationToken);
        }

        return values;
    }

    public async Task<Dictionary<string, MetricTimeline>> ComputeAllTimelinesAsync(MetricContext context, CancellationToken cancellationToken)
    {
        var timelines = new Dictionary<string, MetricTimeline>(StringComparer.Ordinal);
        foreach (var (metricType, compute) in TimelineComputers)
        {
            timelines[metricType] = await compute(context, cancellationToken);
        }

        return timelines;
    }

    /// <summary>
    /// Returns the tier achievements that are due but not yet recorded.
    /// Pure: the caller persists the result and decides which grants are new.
    /// </summary>
    /// <param name="dating">
    /// Assigns each due tier its real past date, or declines to. Defaulted to
    /// <see cref="AwardDating.Live"/> — every tier gets the stamp time — so
    /// callers that have no historical evidence are byte-for-byte unchanged.
    /// </param>
    public IReadOnlyList<PendingAward> Evaluate(
        IReadOnlyDictionary<string, int> metricValues,
        ISet<string> earnedKeys,
        DateTime nowUtc,
        DateTime? monthlyPeriodAnchor = null,
        AwardDating? dating = null)
    {
        dating ??= AwardDating.Live;
        var due = new List<PendingAward>();
        // The anchor lets a caller evaluate against a month other than the one containing nowUtc;
        // it picks both the instance key and the period label.
        var monthPeriod = monthlyPeriodAnchor ?? nowUtc;

        foreach (var tier in _tiers)
        {
            var metricValue = metricValues.GetValueOrDefault(tier.MetricType);
            if (metricValue < tier.TargetValue)
            {
                continue;
            }

            // Monthly tiers get one key per calendar month, for example "prefix.t001:202403", so
            // the same threshold can be awarded again each month. Adding to earnedKeys also
            // prevents a second grant of the same key within this call.
            var instanceKey = tier.Family.IsRepeatableMonthly ? MonthlyInstanceKey(tier.Key, monthPeriod) : tier.Key;
            if (!earnedKeys.Add(instanceKey))
            {
                continue;
            }

            var periodLabel = tier.Family.IsRepeatableMonthly ? MonthlyPeriodLabel(monthPeriod) : null;
            // One-shot tiers consult the date evidence; monthly tiers recur
            // on a schedule and keep the time they were awarded, so neither
            // can be backfilled into a single historical instant.
            var (earnedAt, precision) = tier.Family.IsRepeatableMonthly
                ? (nowUtc, dating.FallbackPrecision)
                : dating.Resolve(tier.MetricType, tier.TargetValue, nowUtc);
            due.Add(new PendingAward(tier, instanceKey, metricValue, earnedAt, periodLabel, precision));
        }

        return due;
    }

    /// <summary>
    /// Builds one progress item per category showing the highest tier the
    /// reader has reached and the next tier they're working toward. Feats of
    /// strength the reader has not begun are skipped.
    /// </summary>
    public IReadOnlyList<AchievementProgressItem> BuildProgress(
        IReadOnlyDictionary<string, int> metricValues,
        IReadOnlyList<EarnedAchievement> earned,
        DateTime nowUtc)
    {
        // Duplicate records for one key collapse to the first one seen, so the history shows each
        // tier at most once.
        var earnedByKey = earned
            .GroupBy(record => record.AchievementKey, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        var items = new List<AchievementProgressItem>();

        foreach (var tiers in _categories)
        {
            var family = tiers[0].Family;
            var formatter = family.Formatter;
            var tierCount = tiers.Count;
            var currentValue = metricValues.GetValueOrDefault(family.MetricType);

            // Feats of strength arrive tier by tier as their trials complete —
            // listing the undone tiers before the first answer is both a
            // spoiler and noise. While a feat has not begun, the whole
            // family is invisible; once tier one is earned the group appears
            // with real history.
            IReadOnlyList<AchievementTierHistoryItem> historyTail;
            int completedTierCount;
            int nextNumber;
            DateTime? lastEarnedAt = null;
            var lastEarnedPrecision = EarnedAtPrecision.Exact;
            int? nextTierTarget;
            if (family.IsRepeatableMonthly)
            {
                // A monthly family has no fixed tiers to go through: it
                // recurs, one "instance" per calendar month in which the
                // reader hits the threshold. Its history is each of those
                // recurrences, not the one-per-tier list a tiered family
                // uses.
                var baseKey = tiers[0].Key;
                // Matches the bare base key as well as "base:yyyyMM" instance keys, so a record
                // stored under the base key still counts as a recurrence.
                var monthlyRecords = earned
                    .Where(record => IsMonthlyInstance(record.AchievementKey, baseKey))
                    .OrderBy(record => record.EarnedAt)
                    .ToList();
                completedTierCount = monthlyRecords.Count;
                historyTail = monthlyRecords
                    .Select(record => new AchievementTierHistoryItem(
                        Tier: tiers[0].Tier,
                        RomanTier: ToRoman(tiers[0].Tier),
                        TargetValue: tiers[0].TargetValue,
                        EarnedAt: DateTime.SpecifyKind(record.EarnedAt, DateTimeKind.Utc),
                        FormattedTarget: formatter.FormatMilestone(tiers[0].TargetValue),
                        Precision: record.Precision))
                    .ToList();
                // A monthly family has one tier, so its current tier is 1 in any month the value
                // clears the target and 0 otherwise; past recurrences are counted separately in
                // completedTierCount.
                nextNumber = currentValue >= tiers[0].TargetValue ? 1 : 0;
                nextTierTarget = tiers[0].TargetValue;
                lastEarnedAt =
                    monthlyRecords.Count == 0 ? null : DateTime.SpecifyKind(monthlyRecords[^1].EarnedAt, DateTimeKind.Utc);
                if (monthlyRecords.Count > 0)
                {
                    lastEarnedPrecision = monthlyRecords[^1].Precision;
                }
            }
            else
            {
                var earnedTiers = tiers
                    .Where(tier => earnedByKey.ContainsKey(tier.Key))
                    .Select(tier => (tier, record: earnedByKey[tier.Key]))
                    .ToList();
                completedTierCount = earnedTiers.Count;
                historyTail = earnedTiers
                    .OrderBy(x => x.tier.Tier)
                    .Select(x => new AchievementTierHistoryItem(
                        Tier: x.tier.Tier,
                        RomanTier: ToRoman(x.tier.Tier),
                        TargetValue: x.tier.TargetValue,
                        EarnedAt: DateTime.SpecifyKind(x.record.EarnedAt, DateTimeKind.Utc),
                        FormattedTarget: formatter.FormatMilestone(x.tier.TargetValue),
                        Precision: x.record.Precision))
                    .ToList();

                var latestEarned = earnedTiers.OrderByDescending(x => x.tier.Tier).FirstOrDefault();
                var farthestEarnedTier = earnedTiers.Count == 0 ? 0 : earnedTiers.Max(x => x.tier.Tier);
                var highestTierReached = Math.Max(
                    tiers.Count(tier => currentValue >= tier.TargetValue),
                    farthestEarnedTier);
                // A reader whose stored awards outrun the current value, say from a library that
                // shrank, keeps the earned level: earned tier 3 with a current value clearing only
                // tier 1 still gives 3. nextNumber is a count of tiers reached, so it also indexes
                // the next tier to show.
                nextNumber = Math.Max(highestTierReached, farthestEarnedTier);
                lastEarnedAt = latestEarned.record is null
                    ? null
                    : DateTime.SpecifyKind(latestEarned.record.EarnedAt, DateTimeKind.Utc);
                if (latestEarned.record is not null)
                {
                    lastEarnedPrecision = latestEarned.record.Precision;
                }

                // Null once every tier is reached, so the view shows no next goal or percentage.
                // With 3 tiers and nextNumber 3, tiers[3] would be out of range, hence the guard.
                nextTierTarget = nextNumber >= tierCount ? null : tiers[nextNumber].TargetValue;
            }

            // Feats the reader has neither reached nor earned produce no item at all, unlike
            // hidden families, which still show a masked card.
            if (family.IsFeatOfStrength && nextNumber == 0 && completedTierCount == 0)
            {
                continue;
            }

            // Show the next-up tier even on a hidden achievement, but
            // mask every name and goal so the reader discovers the
            // category on their own terms. Once the first tier is
            // earned the category reveals normally with real
            // history.
            var displayTier = nextNumber > 0 ? nextNumber : 1;
            // Clamped so a completed family keeps showing its last tier. With 3 tiers and
            // nextNumber 3, displayTier is 3 and index 2 is read; with nextNumber 0 the first tier
            // is shown.
            var displayThreshold = tiers[Math.Min(displayTier, tierCount) - 1].TargetValue;
            // Masking lasts only while nothing is reached or recorded; a reader whose current
            // value already clears tier one sees the real card even before the award is persisted.
            var maskedHidden = family.IsHidden && nextNumber == 0 && completedTierCount == 0;
            var maskedName = maskedHidden
                ? "Hidden Achievement"
                : family.DisplayName + " " + ToRoman(displayTier);
            var maskedGoal = maskedHidden
                ? "Keep reading to unlock this secret achievement."
                : formatter.DescribeGoal(displayThreshold);
            var maskedEmoji = maskedHidden ? "🔒" : family.Emoji;
            // A masked card reports zero progress and no threshold, so neither the value nor the
            // goal leaks.
            var displayCurrent = maskedHidden ? 0 : currentValue;
            int? displayThresholdValue = maskedHidden ? null : nextTierTarget;

            items.Add(new AchievementProgressItem(
                CategoryKey: family.CategoryKey,
                Section: family.Section,
                GroupName: family.GroupName,
                DisplayName: maskedHidden ? "Hidden Achievement" : family.DisplayName,
                Title: maskedName,
                Description: maskedGoal,
                MetricType: family.MetricType,
                Emoji: maskedEmoji,
                CurrentTier: nextNumber,
                MaxTier: tierCount,
                CurrentValue: displayCurrent,
                NextTierTarget: displayThresholdValue,
                IsEarned: nextNumber > 0 || completedTierCount > 0,
                LastEarnedAt: lastEarnedAt,
                LastEarnedPrecision: lastEarnedPrecision,
                EarnedTierHistory: historyTail,
                FormattedCurrent: formatter.FormatValue(displayCurrent),
                FormattedNextMilestone: displayThresholdValue.HasValue ? formatter.FormatMilestone(displayThresholdValue.Value) : null,
                FormattedProgress: displayThresholdValue.HasValue ? formatter.FormatProgress(displayCurrent, displayThresholdValue.Value) : null,
                IsHidden: family.IsHidden,
                IsRepeatableMonthly: family.IsRepeatableMonthly,
                EarnedCount: completedTierCount,
                IsFeatOfStrength: family.IsFeatOfStrength,
                IsConcealed: maskedHidden));
        }

        return items;
    }

    private static IReadOnlyList<AchievementTier> ExpandTiers(IReadOnlyList<AchievementFamily> families)
    {
        var tiers = new List<AchievementTier>();

        foreach (var family in families)
        {
            for (var index = 0; index < family.Thresholds.Count; index++)
            {
                var tierNumber = index + 1;
                // The zero-padded tier number keeps keys fixed-width, for example "prefix.t001"
                // and "prefix.t012"; stored records are matched by this exact key, so changing the
                // format orphans earned awards.
                var key = $"{family.KeyPrefix}.t{tierNumber:000}";
                // A family's tiers sort right after its DisplayOrderBase; a base of 100 gives
                // display orders 101, 102 and so on.
                var displayOrder = family.DisplayOrderBase + tierNumber;
                tiers.Add(new AchievementTier(family, tierNumber, family.Thresholds[index], key, displayOrder));
            }
        }

        // Ties on DisplayOrder between families fall back to tier number, so evaluation order is
        // stable.
        return tiers.OrderBy(tier => tier.DisplayOrder).ThenBy(tier => tier.Tier).ToList();
    }

    private static void Validate(IReadOnlyList<AchievementFamily> families)
    {
        var metricTypes = new HashSet<string>(StringComparer.Ordinal);
        var categoryKeys = new HashSet<string>(StringComparer.Ordinal);
        var keyPrefixes = new HashSet<string>(StringComparer.Ordinal);

        foreach (var family in families)
        {
            if (string.IsNullOrWhiteSpace(family.KeyPrefix))
            {
                throw new InvalidOperationException($"Achievement family '{family.CategoryKey}' has a blank KeyPrefix.");
            }

            // A metric type is a dictionary key in MetricComputers and TimelineComputers; a
            // duplicate would make ToDictionary throw later, so it is rejected here with a clearer
            // message.
            if (!metricTypes.Add(family.MetricType))
            {
                throw new InvalidOperationException(
                    $"Duplicate achievement MetricType '{family.MetricType}' (category " +
                    $"'{family.CategoryKey}'). Each family needs its own metric type — metrics are " +
                    "computed once per type, so a duplicate would silently discard one family's rule.");
            }

            if (!categoryKeys.Add(family.CategoryKey))
            {
                throw new InvalidOperationException($"Duplicate achievement CategoryKey detected: {family.CategoryKey}");
            }

            if (!keyPrefixes.Add(family.KeyPrefix))
            {
                throw new InvalidOperationException($"Duplicate achievement KeyPrefix detected: {family.KeyPrefix}");
            }

            if (family.IsFeatOfStrength != family.Section.IsFeats)
            {
                throw new InvalidOperationException(
                    $"Achievement family '{family.CategoryKey}' is " +
                    $"{(family.IsFeatOfStrength ? "a Feat of Strength" : "not a Feat of Strength")} " +
                    $"but sits in section '{family.Section.Key}' (IsFeats={family.Section.IsFeats}). " +
                    "Feats belong in the feats section and nothing else does.");
            }
            if (family.IsHidden && family.IsFeatOfStrength)
            {
                throw new InvalidOperationException(
                    $"Achievement family '{family.CategoryKey}' is both IsHidden and IsFeatOfStrength. " +
                    "A feat is already invisible until earned, which subsumes hiding; IsHidden would " +
                    "have no effect. Use IsFeatOfStrength for invisible, IsHidden for a masked placeholder card.");
            }

            if (family.ComputeTimeline is not null && family.ComputeMilestones is not null)
            {
                throw new InvalidOperationException(
                    $"Achievement family '{family.CategoryKey}' declares both ComputeTimeline and " +
                    $"ComputeMilestones. A metric either accumulates or high-waters; two answers to " +
                    $"\"when did this reach N\" is one too many.");
            }

            // An empty threshold list would leave a category with no tiers, and BuildProgress
            // reads tiers[0] for every category.
            if (family.Thresholds.Count == 0)
            {
                throw new InvalidOperationException($"Achievement family '{family.CategoryKey}' declares no thresholds.");
            }

            // Strictly ascending thresholds keep "count of tiers whose target is met" equal to the
            // highest tier number reached.
            for (var index = 1; index < family.Thresholds.Count; index++)
            {
                if (family.Thresholds[index] <= family.Thresholds[index - 1])
                {
                    throw new InvalidOperationException(
                        $"Achievement family '{family.CategoryKey}' has non-ascending thresholds at " +
                        $"tier {index + 1}: {family.Thresholds[index - 1]} then {family.Thresholds[index]}. " +
                        "Tiers must get strictly harder.");
                }
            }
        }
    }

    private static bool IsMonthlyInstance(string achievementKey, string baseKey) =>
        achievementKey.Equals(baseKey, StringComparison.Ordinal)
        || achievementKey.StartsWith(baseKey + ":", StringComparison.Ordinal);

    /// <summary>
    /// The "yyyyMM" form sorts and compares by calendar month; any two times in one month share a
    /// key.
    /// </summary>
    private static string MonthlyInstanceKey(string baseKey, DateTime nowUtc)
        => $"{baseKey}:{nowUtc:yyyyMM}";

    private static string MonthlyPeriodLabel(DateTime nowUtc)
        => nowUtc.ToString("MMMM yyyy", CultureInfo.InvariantCulture);

    public static string ToRoman(int number)
    {
        // Zero and negative numbers have no Roman form and come back as plain digits; a masked or
        // unstarted card never passes them here, since displayTier is at least 1.
        if (number <= 0)
        {
            return number.ToString(CultureInfo.InvariantCulture);
        }

        ReadOnlySpan<int> values = [1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1];
        ReadOnlySpan<string> numerals = ["M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I"];

        var roman = string.Empty;
        var remaining = number;

        // Greedy subtraction over the subtractive pairs gives the standard form: 14 becomes X then
        // IV, "XIV".
        for (var index = 0; index < values.Length; index++)
        {
            while (remaining >= values[index])
            {
                roman += numerals[index];
                remaining -= values[index];
            }
        }

        return roman;
    }
}
