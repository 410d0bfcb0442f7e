/*
 * Builds the list of readers shown for a series. It includes users who have progress rows on it,
 * limited to the viewer plus users whose series preference has ShareReviews set. Last-read times
 * come from progress rows, and names come from app profiles with a fallback to Kavita usernames.
 * Read progress comes from SeriesReadProgressService, and each reader gets a relative last-read
 * label in the viewer's time zone. The viewer is listed first, then the others from most recent
 * reader.
 */
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;

namespace KavitaDiscordWeb.Services;

public sealed class SeriesReaderPresence
{
    public IReadOnlyList<SeriesReaderProgress> Readers { get; init; } = Array.Empty<SeriesReaderProgress>();
    public bool ViewerHasProgress { get; init; }

    /// <summary>
    /// Counts readers that are not the viewer, so the viewer's own entry is excluded.
    /// </summary>
    public int OtherReaderCount => Readers.Count(reader => !reader.IsSelf);

    public bool HasAny => Readers.Count > 0;
}

public class SeriesReaderPresenceService
{
    private readonly KavitaDbContext _kavitaContext;
    private readonly AppDbContext _appContext;
    private readonly SeriesReadProgressService _readProgressService;

    public SeriesReaderPresenceService(
        KavitaDbContext kavitaContext,
        AppDbContext appContext,
        SeriesReadProgressService readProgressService)
    {
        _kavitaContext = kavitaContext;
        _appContext = appContext;
        _readProgressService = readProgressService;
    }

    public async Task<SeriesReaderPresence> GetPresenceAsync(
        int seriesId,
        int viewerUserId,
        CancellationToken cancellationToken = default)
    {
        // Takes the latest LastModifiedUtc per user. The keys also form the candidate set, so
        // users without progress rows never appear. User ids of zero or less are excluded.
        var lastReadByUser = await _kavitaContext.AppUserProgresses
            .AsNoTracking()
            .Where(progress => progress.SeriesId == seriesId && progress.AppUserId > 0)
            .GroupBy(progress => progress.AppUserId)
            .Select(group => new
            {
                UserId = group.Key,
                LastReadUtc = group.Max(progress => progress.LastModifiedUtc)
            })
            .ToDictionaryAsync(
                item => item.UserId,
                item => item.LastReadUtc,
                cancellationToken);

        var candidateIds = lastReadByUser.Keys.ToArray();
        if (candidateIds.Length == 0)
        {
            return new SeriesReaderPresence();
        }

        var sharedUserIds = await _kavitaContext.AppUserSeriesPreferences
            .AsNoTracking()
            .Where(pref => pref.SeriesId == seriesId && candidateIds.Contains(pref.AppUserId) && pref.ShareReviews)
            .Select(pref => pref.AppUserId)
            .ToListAsync(cancellationToken);

        var sharedUserIdSet = sharedUserIds.ToHashSet();

        // The viewer stays visible without sharing, but only if the viewer has a progress row;
        // everyone else needs ShareReviews on this series.
        var visibleIds = candidateIds.Where(userId => userId == viewerUserId || sharedUserIdSet.Contains(userId)).ToArray();
        if (visibleIds.Length == 0)
        {
            return new SeriesReaderPresence();
        }

        // Profiles live in the app database while usernames come from Kavita; both feed the
        // display name fallback below.
        var profiles = await _appContext.UserProfiles
            .AsNoTracking()
            .Where(profile => visibleIds.Contains(profile.UserId))
            .Select(profile => new
            {
                profile.UserId,
                profile.PublicProfileName,
                profile.PublicProfileSlug
            })
            .ToDictionaryAsync(profile => profile.UserId, cancellationToken);

        var usernames = await _kavitaContext.Users
            .AsNoTracking()
            .Where(user => visibleIds.Contains(user.Id))
            .Select(user => new { user.Id, user.UserName })
            .ToDictionaryAsync(user => user.Id, user => user.UserName, cancellationToken);

        var snapshots = await _readProgressService.GetSeriesProgressByUserAsync(
            seriesId,
            visibleIds,
            cancellationToken);

        var now = NodaTime.Instant.FromDateTimeUtc(DateTime.UtcNow);
        // A viewer with no profile or no zone gets whatever UserTimeZone.Resolve returns for
        // null, so labels fall on that zone's day boundaries.
        var viewerTimeZoneId = await _appContext.UserProfiles
            .AsNoTracking()
            .Where(profile => profile.UserId == viewerUserId)
            .Select(profile => profile.TimeZoneId)
            .FirstOrDefaultAsync(cancellationToken);
        // A viewer with no profile or no zone gets whatever UserTimeZone.Resolve returns for null,
        // so the labels fall on that zone's day boundaries.
        var viewerZone = UserTimeZone.Resolve(viewerTimeZoneId);

        var readers = visibleIds
            .Select(userId =>
            {
                var profile = profiles.GetValueOrDefault(userId);
                // The indexer lookup always finds a value because visibleIds is drawn from
                // lastReadByUser's keys.
                var lastReadUtc = lastReadByUser[userId];
                var isSelf = userId == viewerUserId;
                return new SeriesReaderProgress
                {
                    UserId = userId,
                    DisplayName = profile?.PublicProfileName ?? usernames.GetValueOrDefault(userId) ?? $"Reader {userId}",
                    ProfileSlug = sharedUserIdSet.Contains(userId) ? profile?.PublicProfileSlug : null,
                    IsSelf = isSelf,
                    Progress = snapshots.GetValueOrDefault(userId) ?? new SeriesReadProgressSnapshot { SeriesId = seriesId },
                    LastReadUtc = lastReadUtc,
                    LastReadLabel = DescribeLastRead(lastReadUtc, now, viewerZone)
                };
            })
            .OrderByDescending(reader => reader.IsSelf)
            .ThenByDescending(reader => reader.LastReadUtc)
            .ToArray();

        return new SeriesReaderPresence
        {
            Readers = readers,
            ViewerHasProgress = readers.Any(reader => reader.IsSelf)
        };
    }

    /// <summary>
    /// Counts calendar days between local dates, not 24-hour spans. A read at 23:50 with now at
    /// 00:10 the next day gives 1, "Yesterday". 10 days gives "Last week", 20 gives 20 / 7 = 2, "2
    /// weeks ago". 60 or more shows an abbreviated month, day and year in invariant culture. A
    /// future timestamp gives a negative value, which shows "Today".
    /// </summary>
    private static string DescribeLastRead(DateTime lastReadUtc, NodaTime.Instant now, NodaTime.DateTimeZone zone)
    {
        // Instant.FromDateTimeUtc rejects values whose Kind is not Utc, so the kind is set
        // explicitly before the conversion.
        var readAt = NodaTime.Instant.FromDateTimeUtc(DateTime.SpecifyKind(lastReadUtc, DateTimeKind.Utc));
        var readLocal = readAt.InZone(zone).Date;
        var nowLocal = now.InZone(zone).Date;
        var days = NodaTime.Period.Between(readLocal, nowLocal, NodaTime.PeriodUnits.Days).Days;

        return days switch
        {
            <= 0 => "Today",
            1 => "Yesterday",
            < 7 => $"{days} days ago",
            < 14 => "Last week",
            < 60 => $"{days / 7} weeks ago",
            _ => readLocal.ToDateTimeUnspecified().ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture)
        };
    }
}
