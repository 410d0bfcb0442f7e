using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// A user's Safe Mode preference: whether it is on, whether unrated series are hidden, and the maximum
/// content rating allowed.
/// </summary>
public sealed record SafeModePreference(bool Enabled, bool HideUnrated, string MaxContentRating)
{
    /// <summary>
    /// Used when the user has no profile row. The ceiling is ignored while Enabled is false, but
    /// MaxRatingRank still needs a value.
    /// </summary>
    public static readonly SafeModePreference Off = new(false, false, "safe");

    /// <summary>
    /// The ceiling, as a comparable number.
    /// </summary>
    public int MaxRatingRank => ContentRatingLadder.CeilingRankOf(MaxContentRating);
}

/// <summary>
/// Per-user Safe Mode: a content-rating ceiling plus a set of hidden libraries, applied on top of whatever
/// visibility rules already exist.
/// </summary>
public class SafeModeService
{
    private readonly AppDbContext _appContext;
    private readonly IMemoryCache _memoryCache;
    private readonly DiscoverProjectionService _projectionService;

    private static readonly TimeSpan RatingCacheLifetime = TimeSpan.FromHours(12);

    public SafeModeService(AppDbContext appContext, IMemoryCache memoryCache, DiscoverProjectionService projectionService)
    {
        _appContext = appContext;
        _memoryCache = memoryCache;
        _projectionService = projectionService;
    }

    // ===================== per-request filter =====================

    /// <summary>
    /// True when a series passes the Safe Mode ceiling. With Safe Mode off this is always true.
    ///
    /// An unrated series is visible unless the preference hides unrated series.
    /// </summary>
    public static bool IsContentRatingVisible(string? contentRating, SafeModePreference preference)
    {
        if (!preference.Enabled)
        {
            return true;
        }

        // A null rank covers both a missing rating and one the ladder does not recognize. Both
        // count as unrated.
        var rank = ContentRatingLadder.RankOf(contentRating);
        if (rank is null)
        {
            return !preference.HideUnrated;
        }

        // The ceiling is inclusive: a rating equal to the maximum is shown.
        return rank.Value <= preference.MaxRatingRank;
    }

    // ===================== preference =====================

    public async Task<SafeModePreference> GetPreferenceAsync(int userId, CancellationToken cancellationToken = default)
    {
        var row = await _appContext.UserProfiles
            .AsNoTracking()
            .Where(profile => profile.UserId == userId)
            .Select(profile => new
            {
                profile.SafeMode,
                profile.SafeModeHideUnrated,
                profile.SafeModeMaxContentRating,
            })
            .FirstOrDefaultAsync(cancellationToken);

        // The stored ceiling goes through the same normalization on read as on write.
        return row is null
            ? SafeModePreference.Off
            : new SafeModePreference(row.SafeMode, row.SafeModeHideUnrated, ContentRatingLadder.NormalizeCeiling(row.SafeModeMaxContentRating));
    }

    /// <summary>
    /// Saves the preference on the user's profile, creating the profile if needed. The ceiling is normalized
    /// before it is stored; the values are saved even while Safe Mode is off.
    /// </summary>
    public async Task SetPreferenceAsync(int userId, SafeModePreference preference, CancellationToken cancellationToken = default)
    {
        var profile = await _appContext.UserProfiles.FirstOrDefaultAsync(row => row.UserId == userId, cancellationToken);
        if (profile is null)
        {
            // A new profile gets only CreatedAt; UpdatedAt is set only when an existing profile
            // changes.
            profile = new UserProfile { UserId = userId, CreatedAt = DateTime.UtcNow };
            _appContext.UserProfiles.Add(profile);
        }
        else
        {
            profile.UpdatedAt = DateTime.UtcNow;
        }

        profile.SafeMode = preference.Enabled;
        profile.SafeModeHideUnrated = preference.HideUnrated;
        profile.SafeModeMaxContentRating = ContentRatingLadder.NormalizeCeiling(preference.MaxContentRating);

        await _appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The filter for the user's stored preference.
    /// </summary>
    public async Task<SafeModeFilter> CreateFilterAsync(int userId, CancellationToken cancellationToken = default)
    {
        var preference = await GetPreferenceAsync(userId, cancellationToken);
        return await CreateFilterAsync(userId, preference, cancellationToken);
    }

    /// <summary>
    /// The filter for a given preference, which need not be the stored one. The hidden libraries and the
    /// rating snapshot are still the real, per-user ones.
    /// </summary>
    public async Task<SafeModeFilter> CreateFilterAsync(int userId, SafeModePreference preference, CancellationToken cancellationToken = default)
    {
        // When Safe Mode is off, neither the hidden libraries nor the ratings apply, and no
        // database or cache work is done.
        if (!preference.Enabled)
        {
            return SafeModeFilter.Inactive;
        }

        var hiddenLibraryIds = await GetHiddenLibraryIdsAsync(userId, cancellationToken);
        // The snapshot is not keyed by user, so one cached copy serves every user.
        var rating = await GetRatingSnapshotAsync(cancellationToken);
        return new SafeModeFilter(true, preference.HideUnrated, preference.MaxRatingRank, hiddenLibraryIds, rating);
    }

    /// <summary>
    /// The union of the libraries the administrator hides in Safe Mode and the user's own hidden libraries.
    /// </summary>
    public async Task<HashSet<int>> GetHiddenLibraryIdsAsync(int userId, CancellationToken cancellationToken = default)
    {
        var adminHidden = await _appContext.LibraryPathMappings
            .AsNoTracking()
            .Where(mapping => mapping.HideInSafeMode)
            .Select(mapping => mapping.LibraryId)
            .ToListAsync(cancellationToken);

        var userHidden = await GetUserHiddenLibraryIdsAsync(userId, cancellationToken);

        // The set removes duplicates when a library is hidden by both the administrator and the
        // user.
        var combined = adminHidden.ToHashSet();
        combined.UnionWith(userHidden);
        return combined;
    }

    public async Task<HashSet<int>> GetUserHiddenLibraryIdsAsync(int userId, CancellationToken cancellationToken = default)
    {
        var ids = await _appContext.SafeModeHiddenLibraries
            .AsNoTracking()
            .Where(row => row.UserId == userId)
            .Select(row => row.LibraryId)
            .ToListAsync(cancellationToken);

        return ids.ToHashSet();
    }

    /// <summary>
    /// Replaces the user's custom hidden-library set wholesale: removes rows no longer checked, adds the new
    /// ones.
    /// </summary>
    public async Task SetUserHiddenLibrariesAsync(int userId, IEnumerable<int> libraryIds, CancellationToken cancellationToken = default)
    {
        // Duplicate ids collapse to one. An empty sequence removes all of the user's rows.
        var desired = libraryIds.ToHashSet();
        var existing = await _appContext.SafeModeHiddenLibraries
            .Where(row => row.UserId == userId)
            .ToListAsync(cancellationToken);

        var removed = existing.Where(row => !desired.Contains(row.LibraryId)).ToList();
        if (removed.Count > 0)
        {
            _appContext.SafeModeHiddenLibraries.RemoveRange(removed);
        }

        // This is taken from the rows as loaded, so ids in both sets are left untouched.
        var alreadyHidden = existing.Select(row => row.LibraryId).ToHashSet();
        // The query is lazy; AddRange enumerates it and stamps each new row at that moment.
        var added = desired.Where(id => !alreadyHidden.Contains(id))
            .Select(id => new SafeModeHiddenLibrary { UserId = userId, LibraryId = id, CreatedAtUtc = DateTime.UtcNow });

        _appContext.SafeModeHiddenLibraries.AddRange(added);
        await _appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The rating rank of every rated series, cached under a key built from the projection state's build
    /// time, series count and format version.
    /// </summary>
    private async Task<SafeModeRatingSnapshot> GetRatingSnapshotAsync(CancellationToken cancellationToken)
    {
        // The ratings are the Discover projection's, so it is brought up to date first.
        await _projectionService.BuildIfStaleAsync(false, cancellationToken);
        var state = await _appContext.DiscoverProjectionStates.AsNoTracking()
            .Select(row => new { row.BuiltAtUtc, row.SeriesCount, row.ProjectionFormatVersion })
            .FirstOrDefaultAsync(cancellationToken);

        // A rebuild of the projection changes its build time, count or version, so the key changes
        // and a stale snapshot is never reused. Superseded entries stay in memory until their
        // lifetime ends. With no state row, every part of the key is blank and all such lookups
        // share one entry.
        var cacheKey = $"safe-mode-ratings::{state?.BuiltAtUtc:O}::{state?.SeriesCount}::{state?.ProjectionFormatVersion}";
        // A null stored under the key is treated as a miss.
        if (_memoryCache.TryGetValue(cacheKey, out SafeModeRatingSnapshot? cached) && cached is not null)
        {
            return cached;
        }

        // Only rated rows are loaded. A series missing from the map had no rating or one the
        // ladder does not rank.
        var rows = await _appContext.DiscoverSeriesProjections.AsNoTracking()
            .Where(row => row.ContentRating != null)
            .Select(row => new { row.KavitaSeriesId, row.ContentRating })
            .ToListAsync(cancellationToken);

        var ranks = new Dictionary<int, byte>(rows.Count);
        foreach (var row in rows)
        {
            var rank = ContentRatingLadder.RankOf(row.ContentRating);
            if (rank is not null)
            {
                // The cast keeps only the low eight bits, so ranks are assumed to fit in a byte.
                ranks[row.KavitaSeriesId] = (byte)rank.Value;
            }
        }

        var snapshot = new SafeModeRatingSnapshot(ranks);
        _memoryCache.Set(cacheKey, snapshot, RatingCacheLifetime);
        return snapshot;
    }
}
