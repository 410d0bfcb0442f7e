namespace KavitaDiscordWeb.Services;

/// <summary>
/// Immutable snapshot of Kavita rating catalogue.
/// </summary>
/// <param name="RankBySeriesId">
/// Kavita <c>SeriesId</c> → <see cref="ContentRatingLadder.RankOf"/> value (0..3).
/// Missing entries are treated as Unrated by <see cref="SafeModeFilter.Evaluate"/>.
/// </param>
public sealed record SafeModeRatingSnapshot(IReadOnlyDictionary<int, byte> RankBySeriesId)
{
    /// <summary>Empty snapshot — used when the rating list hasn't loaded yet.</summary>
    public static readonly SafeModeRatingSnapshot Empty = new(new Dictionary<int, byte>());
}

/// <summary>
/// Stateless wrapper over <see cref="SafeModePreference"/> + <see cref="SafeModeRatingSnapshot"/>.
/// Carries the visibility rule for one request. Constructed fresh by
/// <see cref="SafeModeService.CreateFilterAsync(int, CancellationToken)"/> per controller request so the controller
/// never re-reads cookies or snapshots independently.
/// </summary>
public sealed class SafeModeFilter
{
    // PublicAPI: exposed types; fresh per controller request via SafeModeService.CreateFilterAsync.
    public static readonly SafeModeFilter Inactive = new(
        isActive: false, hideUnrated: false,
        maxRatingRank: int.MaxValue,
        blockedLibraryIds: new HashSet<int>(),
        ratings: SafeModeRatingSnapshot.Empty);

    private readonly int _maxRatingRank;
    private readonly IReadOnlySet<int> _blockedLibraryIds;
    private readonly SafeModeRatingSnapshot _ratings;

    internal SafeModeFilter(bool isActive,
                            bool hideUnrated,
                            int maxRatingRank,
                            IReadOnlySet<int> blockedLibraryIds,
                            SafeModeRatingSnapshot ratings)
    {
        IsActive = isActive;
        HideUnrated = hideUnrated;
        _maxRatingRank = maxRatingRank;
        _blockedLibraryIds = blockedLibraryIds;
        _ratings = ratings;
    }

    /// <summary>True when Safe Mode is on for this request.</summary>
    public bool IsActive { get; }

    /// <summary>True when unrated series should also be hidden under Safe Mode.</summary>
    public bool HideUnrated { get; }

    /// <summary>True when <paramref name="libraryId"/> is not on the kid's blocked list.</summary>
    public bool IsLibraryVisible(int libraryId)
        => !IsActive || !_blockedLibraryIds.Contains(libraryId);

    /// <summary>
    /// The visibility rule. Convenience wrapper around <see cref="Evaluate"/> when the caller only needs
    /// a yes/no answer (series-list filtering).
    /// </summary>
    public bool IsSeriesVisible(int kavitaSeriesId, int? libraryId = null)
        => Evaluate(kavitaSeriesId, libraryId) == SafeModeVerdict.Visible;

    /// <summary>
    /// The visibility rule, returning the precise <see cref="SafeModeVerdict"/> for diagnostics
    /// (server log + integration tests). Use <see cref="IsSeriesVisible"/> for plain
    /// yes/no decisions.
    /// </summary>
    public SafeModeVerdict Evaluate(int kavitaSeriesId, int? libraryId = null)
    {
        // Inactive short-circuits everything, so the blocked list, ceiling and snapshot are
        // ignored and every series is Visible.
        if (!IsActive) return SafeModeVerdict.Visible;
        // The library check runs before the rating lookup, so a blocked library wins even for a
        // low-rated series. A null libraryId skips it and only the rating decides.
        if (libraryId is { } lib && _blockedLibraryIds.Contains(lib))
            return SafeModeVerdict.BlockedLibrary;

        // A series missing from the snapshot falls through to the unrated rule. With the Empty
        // snapshot every series is unrated, so HideUnrated hides them all until ratings load.
        if (_ratings.RankBySeriesId.TryGetValue(kavitaSeriesId, out byte rank))
        {
            // The ceiling is inclusive: with a ceiling of 2, rank 2 is Visible and rank 3 is
            // RatedAboveCeiling. The Inactive instance uses int.MaxValue, so no rank exceeds it.
            return rank <= _maxRatingRank ? SafeModeVerdict.Visible : SafeModeVerdict.RatedAboveCeiling;
        }

        // Unrated series stay visible unless HideUnrated is set.
        return HideUnrated ? SafeModeVerdict.Unrated : SafeModeVerdict.Visible;
    }

    /// <summary>
    /// Partition a list of library summaries by the library rule.
    /// </summary>
    public IReadOnlyList<T> FilterLibraries<T>(IEnumerable<T> items,
                                               Func<T, int> libraryIdSelector)
        => IsActive
            ? items.Where(item => IsLibraryVisible(libraryIdSelector(item))).ToList()
            : items.ToList();

    /// <summary>
    /// Partition a list of series summaries by the series rule. Series without a
    /// resolvable Kavita <c>SeriesId</c> should be passed through with a sentinel
    /// (e.g. <c>0</c>) which will then be classified by <see cref="HideUnrated"/>.
    /// </summary>
    public IReadOnlyList<T> FilterSeries<T>(IEnumerable<T> items,
                                            Func<T, int> seriesIdSelector,
                                            Func<T, int?>? libraryIdSelector = null)
        => IsActive
            ? items.Where(item => IsSeriesVisible(seriesIdSelector(item), libraryIdSelector?.Invoke(item))).ToList()
            : items.ToList();
}
