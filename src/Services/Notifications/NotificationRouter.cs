using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Notifications;

/// <summary>
/// Decides which webhooks a notification goes to, from the stored notification settings.
/// </summary>
public sealed class NotificationRouter
{
    private readonly AppDbContext _appContext;
    private readonly KavitaAdminService _kavitaAdminService;

    public NotificationRouter(AppDbContext appContext, KavitaAdminService kavitaAdminService)
    {
        _appContext = appContext;
        _kavitaAdminService = kavitaAdminService;
    }

    /// <summary>
    /// The server-message webhooks of the current admins, each once. A routine notice skips the
    /// admins who switched off the System Notifications subscription.
    /// </summary>
    public async Task<IReadOnlyList<string>> ResolveServerOperationsDestinationsAsync(bool routine, CancellationToken cancellationToken = default)
    {
        List<int>? adminIds = null;
        try
        {
            adminIds = await _kavitaAdminService.GetAdminUserIdsAsync(cancellationToken);
        }
        catch (System.Data.Common.DbException)
        {
            // Kavita's database cannot be read (maintenance mode): only admins can store a
            // server-message webhook, so every stored one is used.
        }

        if (routine && adminIds is not null)
        {
            var optedOut = await _appContext.EventSubscriptions.AsNoTracking()
                .Where(s => s.EventType == EventTypes.SystemNotifications && !s.IsEnabled)
                .Select(s => s.UserId)
                .ToListAsync(cancellationToken);
            adminIds = adminIds.Except(optedOut).ToList();
        }

        var urls = await _appContext.NotificationSettings.AsNoTracking()
            .Where(s => (adminIds == null || adminIds.Contains(s.UserId)) && s.ServerMessageWebhookUrl != null && s.ServerMessageWebhookUrl != "")
            .OrderBy(s => s.UserId)
            .Select(s => s.ServerMessageWebhookUrl!)
            .ToListAsync(cancellationToken);
        return urls.Select(url => url.Trim()).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Every notification group with a webhook and at least one library, with its library
    /// assignments.
    /// </summary>
    public async Task<IReadOnlyList<GroupDestination>> ResolveGroupDestinationsAsync(CancellationToken cancellationToken = default)
    {
        var groups = await _appContext.NotificationGroups.AsNoTracking()
            .Include(g => g.Libraries)
            .Where(g => g.WebhookUrl != "" && g.Libraries.Count > 0)
            .OrderBy(g => g.Id)
            .ToListAsync(cancellationToken);
        return groups.Select(g => new GroupDestination(g.Id, g.WebhookUrl.Trim(), g.Libraries.ToList(),
            g.Libraries.Select(l => l.LibraryId).ToList())).ToList();
    }

    /// <summary>A series' own channel first, then the reader's reading-updates channel.</summary>
    public static string? ResolveReaderDestination(NotificationSettings? settings, SeriesWatchlist? watchlist)
        => !string.IsNullOrWhiteSpace(watchlist?.WebhookUrl) ? watchlist.WebhookUrl.Trim()
            : string.IsNullOrWhiteSpace(settings?.GlobalWebhookUrl) ? null : settings.GlobalWebhookUrl.Trim();

    public static string? ResolveAchievementDestination(NotificationSettings? settings)
        => string.IsNullOrWhiteSpace(settings?.AchievementWebhookUrl) ? null : settings.AchievementWebhookUrl.Trim();

    /// <summary>The reader's libraries that no notification group announces.</summary>
    public static int[] ExcludeBroadcastLibraries(IEnumerable<int> libraryIds, IReadOnlySet<int> broadcastLibraryIds)
        => libraryIds.Where(id => !broadcastLibraryIds.Contains(id)).ToArray();

    /// <summary>
    /// Each library is read from the higher of the group's floor and its own starting id;
    /// libraries with the same floor share one slice.
    /// </summary>
    public static IReadOnlyList<DetectionFloor> BuildDetectionFloors(
        IEnumerable<LibraryNotificationGroup> libraries, int groupFloor, Func<LibraryNotificationGroup, int?> startingId)
        => libraries.GroupBy(library => Math.Max(groupFloor, startingId(library) ?? 0))
            .Select(slice => new DetectionFloor(slice.Key, slice.Select(library => library.LibraryId).ToArray()))
            .ToList();

    public sealed record GroupDestination(
        int GroupId, string WebhookUrl, IReadOnlyList<LibraryNotificationGroup> Libraries, IReadOnlyList<int> LibraryIds);

    public sealed record DetectionFloor(int Floor, int[] LibraryIds);
}
