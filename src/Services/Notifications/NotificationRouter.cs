using KavitaDiscordWeb.Data;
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
        var adminIds = await _kavitaAdminService.GetAdminUserIdsAsync(cancellationToken);
        if (routine)
        {
            var optedOut = await _appContext.EventSubscriptions.AsNoTracking()
                .Where(s => s.EventType == EventTypes.SystemNotifications && !s.IsEnabled)
                .Select(s => s.UserId)
                .ToListAsync(cancellationToken);
            adminIds = adminIds.Except(optedOut).ToList();
        }

        var urls = await _appContext.NotificationSettings.AsNoTracking()
            .Where(s => adminIds.Contains(s.UserId) && s.ServerMessageWebhookUrl != null && s.ServerMessageWebhookUrl != "")
            .OrderBy(s => s.UserId)
            .Select(s => s.ServerMessageWebhookUrl!)
            .ToListAsync(cancellationToken);
        return urls.Select(url => url.Trim()).Distinct(StringComparer.Ordinal).ToList();
    }
}
