namespace KavitaDiscordWeb.Services.Achievements;

// Structural shape of one curated work: the ids of its real volumes and the
// page counts of its loose chapters, keyed by chapter id.
public sealed record SeriesFeatShape(
    IReadOnlyList<int> RealVolumeIds,
    IReadOnlyDictionary<int, int> LooseChapterPages)
{
    /// <summary>
    /// This is one shared instance, so it must never be mutated.
    /// </summary>
    public static readonly SeriesFeatShape Empty = new(
        Array.Empty<int>(),
        new Dictionary<int, int>());

    /// <summary>
    /// This is true only when the work has neither real volumes nor loose chapters.
    /// </summary>
    public bool IsEmpty => RealVolumeIds.Count == 0 && LooseChapterPages.Count == 0;
}
