using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Resolves the single server-wide webhook destination used for server achievement notifications.
/// </summary>
/// <remarks>
/// Unlike per-user notifications, these events are about the server instance rather than
/// any single Kavita profile, so we resolve the account with the lowest Kavita user ID that holds
/// the admin or owner role and use its notification settings row.
/// </remarks>
public class ServerAchievementWebhookProvider
{
    private readonly AppDbContext _appContext;
    private readonly KavitaDbContext _kavitaContext;

    public ServerAchievementWebhookProvider(AppDbContext appContext, KavitaDbContext kavitaContext)
    {
        _appContext = appContext;
        _kavitaContext = kavitaContext;
    }

    /// <summary>
    /// Returns the resolved server webhook destination: the URL, optional quiet hours, and Discord
    /// roles to mention.
    /// </summary>
    /// <remarks>
    /// If no admin/owner user can be resolved, the returned <see cref="ServerAchievementWebhook"/> has a null
    /// <see cref="ServerAchievementWebhook.OwnerUserId"/>, a null URL and an empty
    /// <see cref="ServerAchievementWebhook.RoleIds"/>. If the resolved account has no settings row,
    /// the URL and quiet hours are null.
    /// </remarks>
    public async Task<ServerAchievementWebhook> GetAsync(CancellationToken cancellationToken = default)
    {
        // Lowest user ID among owners and admins gives a stable choice across runs, for example
        // users 7 and 3 both admins resolves to 3. Cast to int? makes "no such user" come back as
        // null rather than 0.
        var ownerUserId = await _kavitaContext.UserRoles
            .AsNoTracking()
            .Where(userRole => userRole.RoleId == KavitaRoleIds.Owner || userRole.RoleId == KavitaRoleIds.Admin)
            .Select(userRole => userRole.UserId)
            .Distinct()
            .OrderBy(id => id)
            .Cast<int?>()
            .FirstOrDefaultAsync(cancellationToken);

        // No owner or admin means there is no settings row to read, so everything is returned
        // empty.
        if (!ownerUserId.HasValue)
        {
            return new ServerAchievementWebhook(null, null, null, null, Array.Empty<string>());
        }

        var settings = await _appContext.NotificationSettings
            .AsNoTracking()
            .Where(setting => setting.UserId == ownerUserId.Value)
            .Select(setting => new
            {
                setting.ServerAchievementWebhookUrl,
                setting.ServerAchievementWebhookMuteStartMinutesUtc,
                setting.ServerAchievementWebhookMuteEndMinutesUtc,
                setting.ServerAchievementWebhookRoleIds
            })
            .FirstOrDefaultAsync(cancellationToken);

        // A missing settings row leaves URL and quiet hours null, which reads as unconfigured and
        // never muted.
        return new ServerAchievementWebhook(
            ownerUserId,
            settings?.ServerAchievementWebhookUrl,
            settings?.ServerAchievementWebhookMuteStartMinutesUtc,
            settings?.ServerAchievementWebhookMuteEndMinutesUtc,
            DiscordRoleMentions.Parse(settings?.ServerAchievementWebhookRoleIds));
    }

    /// <summary>
    /// Minutes are counted from UTC midnight, 0 to 1439. Start is inclusive and end exclusive; an
    /// unset, out-of-range or zero-length window never mutes.
    /// </summary>
    public static bool IsWithinMuteWindowUtc(DateTime nowUtc, int? muteStartMinutesUtc, int? muteEndMinutesUtc)
    {
        if (!muteStartMinutesUtc.HasValue || !muteEndMinutesUtc.HasValue)
        {
            return false;
        }

        if (muteStartMinutesUtc.Value < 0 || muteStartMinutesUtc.Value > 1439 ||
            muteEndMinutesUtc.Value < 0 || muteEndMinutesUtc.Value > 1439 ||
            muteStartMinutesUtc.Value == muteEndMinutesUtc.Value)
        {
            return false;
        }

        var nowMinutes = (nowUtc.Hour * 60) + nowUtc.Minute;
        if (muteStartMinutesUtc.Value < muteEndMinutesUtc.Value)
        {
            // Same-day window, for example 60 to 300 mutes 01:00 up to but not including 05:00.
            return nowMinutes >= muteStartMinutesUtc.Value && nowMinutes < muteEndMinutesUtc.Value;
        }

        // The window wraps midnight, for example 1320 to 360 mutes from 22:00 until 06:00.
        return nowMinutes >= muteStartMinutesUtc.Value || nowMinutes < muteEndMinutesUtc.Value;
    }

    /// <summary>
    /// Out-of-range values read "not set", matching how the mute check ignores them; 75 formats as
    /// "01:15".
    /// </summary>
    public static string FormatUtcMinutes(int? totalMinutesUtc)
    {
        if (!totalMinutesUtc.HasValue || totalMinutesUtc.Value < 0 || totalMinutesUtc.Value > 1439)
        {
            return "not set";
        }

        var hours = totalMinutesUtc.Value / 60;
        var minutes = totalMinutesUtc.Value % 60;
        return $"{hours:00}:{minutes:00}";
    }

    public sealed record ServerAchievementWebhook(
        int? OwnerUserId,
        string? Url,
        int? MuteStartMinutesUtc,
        int? MuteEndMinutesUtc,
        IReadOnlyList<string> RoleIds)
    {
        /// <summary>
        /// A whitespace-only URL also counts as unconfigured.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(Url);

        public bool IsMutedAt(DateTime nowUtc)
            => IsWithinMuteWindowUtc(nowUtc, MuteStartMinutesUtc, MuteEndMinutesUtc);

        public string DescribeMuteWindow()
            => $"{FormatUtcMinutes(MuteStartMinutesUtc)} UTC -> {FormatUtcMinutes(MuteEndMinutesUtc)} UTC";
    }
}
