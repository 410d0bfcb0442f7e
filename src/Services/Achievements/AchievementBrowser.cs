/*
 * Turns a flat list of achievement progress items into page views: sections ordered by display
 * order, a short feed of recent tier unlocks, and the unfinished achievements nearest their next
 * tier. Each static method reads only the items passed to it.
 */
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services.Achievements;

public sealed record RecentUnlock(
    string Emoji,
    string Label,
    string Goal,
    DateTime EarnedAtUtc,
    string SectionKey,
    EarnedAtPrecision Precision = EarnedAtPrecision.Exact);

public sealed record NearMiss(AchievementProgressItem Item, int Percent);

public static class AchievementBrowser
{
    public static IReadOnlyList<AchievementSectionView> BuildSections(
        IReadOnlyList<AchievementProgressItem> items,
        IReadOnlyList<AchievementSection> sections)
    {
        // Ordinal grouping means section keys that differ only in case land in separate buckets.
        var itemsBySection = items
            .GroupBy(item => item.Section.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);

        var result = new List<AchievementSectionView>();
        foreach (var section in sections.OrderBy(s => s.DisplayOrder))
        {
            // Sections with no matching items are skipped, so the result can hold fewer views than
            // there are sections.
            if (!itemsBySection.TryGetValue(section.Key, out var sectionItems) || sectionItems.Count == 0)
                continue;

            // GroupBy keeps groups, and the items in each group, in the order they first appear in
            // the input.
            var groups = sectionItems
                .GroupBy(item => item.GroupName, StringComparer.Ordinal)
                .Select(group => new AchievementGroupView(group.Key, group.ToList()))
                .ToList();

            result.Add(new AchievementSectionView(
                section,
                groups,
                sectionItems.Sum(item => item.CurrentTier),
                sectionItems.Sum(item => item.MaxTier),
                sectionItems.Count));
        }

        return result;
    }

    public static IReadOnlyList<RecentUnlock> BuildRecentUnlocks(
        IReadOnlyList<AchievementProgressItem> items,
        int take = 6)
    {
        // Multi-tier items show the Roman tier and that tier's target, while single-tier items
        // show their name and description.
        return items
            .SelectMany(item => item.EarnedTierHistory.Select(tier => new RecentUnlock(
                item.Emoji,
                item.MaxTier > 1 ? $"{item.DisplayName} {tier.RomanTier}" : item.DisplayName,
                item.MaxTier > 1 ? tier.FormattedTarget : item.Description,
                tier.EarnedAt,
                item.Section.Key,
                tier.Precision)))
            .OrderBy(unlock => unlock.Precision == EarnedAtPrecision.Recorded ? 1 : 0)
            .ThenByDescending(unlock => unlock.EarnedAtUtc)
            .Take(take)
            .ToList();
    }

    public static IReadOnlyList<NearMiss> BuildNearMisses(
        IReadOnlyList<AchievementProgressItem> items,
        int take = 4)
    {
        return items
            .Where(item => !item.IsFeatOfStrength
                && !item.IsConcealed
                && item.NextTierTarget is > 0
                && item.CurrentValue > 0)
            .Select(item => new NearMiss(
                item,
                (int)Math.Min(99.0, (double)item.CurrentValue / (double)item.NextTierTarget!.Value * 100.0)))
            .Where(near => near.Percent > 0)
            .OrderByDescending(near => near.Percent)
            .ThenBy(near => near.Item.Title, StringComparer.Ordinal)
            .Take(take)
            .ToList();
    }
}
