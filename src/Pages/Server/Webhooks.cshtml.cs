/*
 * Backs an admin page that edits server webhook settings, a system-notifications switch, and
 * notification groups that send library announcements to a shared webhook. Each handler first
 * passes the base class's admin guard. It then runs one action through NotificationGroupService or
 * the settings helpers, sets StatusMessage and IsError, and calls ReloadAsync to rebuild every
 * section before rendering. The assignments table merges three sources: library names from the
 * Kavita database, safe-mode flags from the app database, and current group ids from the service.
 * When an assignment save fails, the posted choices stay in the table instead of being replaced by
 * stored ones.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.Notifications;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Pages.Server
{
    /// <summary>
    /// The admin guard, the webhook settings load and save helpers, StatusMessage, IsError,
    /// AppContext and Logger come from AdminServerSettingsPageModel; this class adds the group and
    /// assignment handling.
    /// </summary>
    public class WebhooksModel : AdminServerSettingsPageModel
    {
        /// <summary>
        /// Used only for the read-only library list in LoadNotificationGroupsAsync.
        /// </summary>
        private readonly KavitaDbContext _kavitaContext;
        private readonly NotificationGroupService _notificationGroupService;

        /// <summary>
        /// Defaults to true, matching IsRoutineNoticesEnabledAsync when no subscription row exists;
        /// the posted value is saved only by OnPostAsync.
        /// </summary>
        [BindProperty]
        public bool RoutineNoticesEnabled { get; set; } = true;

        /// <summary>
        /// Posted rows from the assignments table; a null NotificationGroupId means the library has
        /// no group. If a library id is posted twice, the first row wins everywhere it is read.
        /// </summary>
        [BindProperty]
        public List<LibraryAssignmentInput> LibraryAssignments { get; set; } = new();
        /// <summary>
        /// Rebuilt on every load; private setters keep these display lists out of model binding.
        /// </summary>
        public IReadOnlyList<NotificationGroupView> NotificationGroups { get; private set; } =
            Array.Empty<NotificationGroupView>();
        public IReadOnlyList<LibraryAssignmentView> LibraryRows { get; private set; } =
            Array.Empty<LibraryAssignmentView>();

        public sealed class LibraryAssignmentInput
        {
            public int LibraryId { get; set; }
            public int? NotificationGroupId { get; set; }
        }

        /// <summary>
        /// SharesChannelWithAnotherGroup is true when at least one other group has the same
        /// non-blank ChannelId.
        /// </summary>
        public sealed record NotificationGroupView(
            int Id,
            string Name,
            string WebhookUrl,
            string? ChannelId,
            int LibraryCount,
            bool SharesChannelWithAnotherGroup);

        // One library plus whatever its grouping is *right now*, for the assignments table below.
        public sealed record LibraryAssignmentView(
            int LibraryId,
            string LibraryName,
            bool HideInSafeMode,
            int? NotificationGroupId);

        public WebhooksModel(
            AppDbContext appContext,
            KavitaDbContext kavitaContext,
            KavitaAdminService kavitaAdminService,
            MangaBakaMetadataService mangaBakaMetadataService,
            LibraryInventoryScanService libraryInventoryScanService,
            SeriesMetadataCacheService seriesMetadataCacheService,
            MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
            NotificationGroupService notificationGroupService,
            UserManager<AppUser> userManager,
            DiscordWebhookService webhookService,
            ILogger<WebhooksModel> logger)
            : base(
                appContext,
                kavitaAdminService,
                mangaBakaMetadataService,
                libraryInventoryScanService,
                seriesMetadataCacheService,
                mangaBakaDownloadProgressStore,
                userManager,
                webhookService,
                logger)
        {
            _kavitaContext = kavitaContext;
            _notificationGroupService = notificationGroupService;
        }

        // Bound form inputs for the group and assignment actions on this page.
        [BindProperty] public string? NewGroupName { get; set; }
        [BindProperty] public string? NewGroupWebhookUrl { get; set; }
        /// <summary>
        /// Passed to SaveAssignmentsAsync as the admin's confirmation; ShowSensitivityConfirm is
        /// set only after a failed save whose result reports that confirmation is needed.
        /// </summary>
        [BindProperty] public bool AcknowledgeSensitivity { get; set; }
        public bool ShowSensitivityConfirm { get; private set; }

        /// <summary>
        /// Passes false to LoadWebhookSettingsAsync, whereas every post-back reload through
        /// ReloadAsync passes true.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            var (user, guardResult) = await RequireAdminPageUserAsync();
            // A non-null guard result is returned as-is, so nothing is loaded for a user who fails
            // the check.
            if (guardResult != null) return guardResult;

            await LoadWebhookSettingsAsync(user!.Id, false);
            RoutineNoticesEnabled = await IsRoutineNoticesEnabledAsync(user.Id);
            await LoadNotificationGroupsAsync();
            return Page();
        }

        private async Task LoadNotificationGroupsAsync(bool keepPostedAssignments = false)
        {
            var groups = await _notificationGroupService.GetGroupsAsync(HttpContext.RequestAborted);
            // Counts groups per channel id with ordinal comparison, skipping null or blank ids;
            // for example, groups A and B on channel "7" and C on "9" give {"7": 2, "9": 1}.
            var channelCounts = groups
                .Where(group => !string.IsNullOrWhiteSpace(group.ChannelId))
                .GroupBy(group => group.ChannelId!, StringComparer.Ordinal)
                .ToDictionary(grouping => grouping.Key, grouping => grouping.Count(), StringComparer.Ordinal);

            // GetValueOrDefault yields 0 for ids missing from channelCounts, so a whitespace-only
            // ChannelId is never flagged as shared; in the example above only A and B are flagged.
            NotificationGroups = groups.Select(group => new NotificationGroupView(
                    group.Id,
                    group.Name,
                    group.WebhookUrl,
                    group.ChannelId,
                    group.Libraries.Count,
                    group.ChannelId != null && channelCounts.GetValueOrDefault(group.ChannelId) > 1))
                .ToList();

            // Sorted by name so table rows keep a stable order; only Id and Name are fetched.
            var libraries = await _kavitaContext.Libraries
                .AsNoTracking()
                .OrderBy(library => library.Name)
                .Select(library => new { library.Id, library.Name })
                .ToListAsync(HttpContext.RequestAborted);
            // A library with no path mapping, or a mapping without HideInSafeMode, is treated as
            // not hidden.
            var hiddenLibraryIds = (await AppContext.LibraryPathMappings
                .AsNoTracking()
                .Where(mapping => mapping.HideInSafeMode)
                .Select(mapping => mapping.LibraryId)
                .ToListAsync(HttpContext.RequestAborted))
                .ToHashSet();
            var assignedGroupIds = await _notificationGroupService.GetGroupIdsByLibraryAsync(
                HttpContext.RequestAborted);
            // Built on every load but read only when keepPostedAssignments is true.
            var postedByLibraryId = LibraryAssignments
                .GroupBy(row => row.LibraryId)
                .ToDictionary(grouping => grouping.Key, grouping => grouping.First().NotificationGroupId);

            LibraryRows = libraries
                .Select(library =>
                {
                    int? notificationGroupId;
                    // Precedence is posted value, then stored assignment, then null. For example,
                    // posted {5: null} and stored {5: 2} show null when keepPostedAssignments is
                    // true and 2 when it is false. A posted null still wins because TryGetValue
                    // succeeds.
                    if (keepPostedAssignments && postedByLibraryId.TryGetValue(library.Id, out var postedGroupId))
                    {
                        notificationGroupId = postedGroupId;
                    }
                    else if (assignedGroupIds.TryGetValue(library.Id, out var assignedGroupId))
                    {
                        notificationGroupId = assignedGroupId;
                    }
                    else
                    {
                        notificationGroupId = null;
                    }

                    return new LibraryAssignmentView(
                        library.Id,
                        library.Name ?? $"Library {library.Id}",
                        hiddenLibraryIds.Contains(library.Id),
                        notificationGroupId);
                })
                .ToList();
        }

        // System Notifications is stored like any other event subscription, but the page surfaces it
        // as its own top-level switch.
        private async Task<bool> IsRoutineNoticesEnabledAsync(int userId)
        {
            // A missing subscription row counts as enabled, so the switch defaults to on for
            // admins who never saved it.
            var subscription = await AppContext.EventSubscriptions.AsNoTracking()
                .FirstOrDefaultAsync(
                    s => s.UserId == userId && s.EventType == "SystemNotifications");
            return subscription?.IsEnabled ?? true;
        }

        private async Task SaveRoutineNoticesAsync(int userId, CancellationToken cancellationToken)
        {
            // Queried with tracking, so setting IsEnabled on a found row is written by the
            // SaveChangesAsync below.
            var subscription = await AppContext.EventSubscriptions
                .FirstOrDefaultAsync(
                    s => s.UserId == userId && s.EventType == "SystemNotifications",
                    cancellationToken);

            if (subscription == null)
            {
                // The first save creates the row; later saves update it and stamp UpdatedAt
                // instead.
                AppContext.EventSubscriptions.Add(new EventSubscription
                {
                    UserId = userId,
                    EventType = "SystemNotifications",
                    IsEnabled = RoutineNoticesEnabled,
                    CreatedAt = DateTime.UtcNow
                });
            }
            else
            {
                subscription.IsEnabled = RoutineNoticesEnabled;
                subscription.UpdatedAt = DateTime.UtcNow;
            }

            await AppContext.SaveChangesAsync(cancellationToken);
        }

        public async Task<IActionResult> OnPostCreateGroupAsync()
        {
            var (user, guardResult) = await RequireAdminPageUserAsync();
            if (guardResult != null) return guardResult;

            var result = await _notificationGroupService.CreateGroupAsync(
                NewGroupName, NewGroupWebhookUrl, HttpContext.RequestAborted);
            if (result.Succeeded)
            {
                // The name is read for the message before the inputs are cleared; on failure the
                // typed values stay bound so the form shows them again.
                StatusMessage = $"Notification group \"{NewGroupName?.Trim()}\" created. "
                    + "Assign libraries to it below.";
                IsError = false;
                NewGroupName = null;
                NewGroupWebhookUrl = null;
            }
            else
            {
                StatusMessage = result.Error;
                IsError = true;
            }

            return await ReloadAsync(user!.Id);
        }

        /// <summary>
        /// Name and URL come from handler parameters rather than the bound NewGroup properties, so
        /// each group's own form supplies its values.
        /// </summary>
        public async Task<IActionResult> OnPostUpdateGroupAsync(int groupId, string? name, string? webhookUrl)
        {
            var (user, guardResult) = await RequireAdminPageUserAsync();
            if (guardResult != null) return guardResult;

            var result = await _notificationGroupService.UpdateGroupAsync(
                groupId, name, webhookUrl, HttpContext.RequestAborted);
            StatusMessage = result.Succeeded ? "Notification group updated." : result.Error;
            IsError = !result.Succeeded;

            return await ReloadAsync(user!.Id);
        }

        public async Task<IActionResult> OnPostDeleteGroupAsync(int groupId)
        {
            var (user, guardResult) = await RequireAdminPageUserAsync();
            if (guardResult != null) return guardResult;

            // On success the message tells the admin that the group's libraries now use per-reader
            // delivery.
            var result = await _notificationGroupService.DeleteGroupAsync(groupId, HttpContext.RequestAborted);
            StatusMessage = result.Succeeded
                ? "Notification group deleted. Its libraries have gone back to per-reader delivery."
                : result.Error;
            IsError = !result.Succeeded;

            return await ReloadAsync(user!.Id);
        }

        public async Task<IActionResult> OnPostSaveAssignmentsAsync()
        {
            var (user, guardResult) = await RequireAdminPageUserAsync();
            if (guardResult != null) return guardResult;

            // Map each library id to whatever group the form posted for it.
            var desired = LibraryAssignments
                .GroupBy(row => row.LibraryId)
                .ToDictionary(grouping => grouping.Key, grouping => grouping.First().NotificationGroupId);

            // The service validates the whole map together with the acknowledgement flag and
            // reports success, an error, or that confirmation is needed.
            var result = await _notificationGroupService.SaveAssignmentsAsync(
                desired, AcknowledgeSensitivity, HttpContext.RequestAborted);

            if (result.Succeeded)
            {
                StatusMessage = "Library announcements saved.";
                IsError = false;
                return await ReloadAsync(user!.Id);
            }

            StatusMessage = result.Error;
            IsError = true;
            // Showing the confirmation lets the admin tick AcknowledgeSensitivity and resubmit the
            // same posted rows.
            ShowSensitivityConfirm = result.NeedsSensitivityAck;
            // Keeps the posted choices in the table so a failed save does not discard what the
            // admin selected.
            return await ReloadAsync(user!.Id, keepPostedAssignments: true);
        }

        /// <summary>
        /// Always reloads routine notices from the database, so an unsaved switch value in the form
        /// is replaced by the stored one.
        /// </summary>
        private async Task<IActionResult> ReloadAsync(int userId, bool keepPostedAssignments = false)
        {
            // Reload both independent sections regardless of which action ran — a successful group
            // change genuinely affects the table below, and reloading it unconditionally mirrors it
            // back rather than trying to decide whether it "needs" a refresh.
            await LoadWebhookSettingsAsync(userId, true);
            RoutineNoticesEnabled = await IsRoutineNoticesEnabledAsync(userId);
            await LoadNotificationGroupsAsync(keepPostedAssignments);
            return Page();
        }

        /// <summary>
        /// Saves the server webhook settings and the routine-notices switch. Validation runs first
        /// in a fixed order, and the first failure returns with its message without saving
        /// anything.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            var (user, guardResult) = await RequireAdminPageUserAsync();
            if (guardResult != null) return guardResult;

            // Validate server achievement webhook URL if provided
            if (!string.IsNullOrWhiteSpace(ServerAchievementWebhookUrl)
                && !WebhookService.IsValidDiscordWebhookUrl(ServerAchievementWebhookUrl))
            {
                StatusMessage = "Invalid server achievement webhook URL. It should be in the format: https://discord.com/api/webhooks/...";
                IsError = true;
                return await ReloadAsync(user!.Id);
            }

            if (!string.IsNullOrWhiteSpace(ServerMessageWebhookUrl)
                && !WebhookService.IsValidDiscordWebhookUrl(ServerMessageWebhookUrl))
            {
                StatusMessage = "Invalid server message webhook URL. It should be in the format: https://discord.com/api/webhooks/...";
                IsError = true;
                return await ReloadAsync(user!.Id);
            }

            // On success, the normalized list replaces the posted value, so it is saved and
            // redisplayed in normalized form.
            if (!DiscordRoleMentions.TryNormalizeList(ServerAchievementWebhookRoleIds, out var normalizedRoleIds, out var roleError))
            {
                StatusMessage = roleError;
                IsError = true;
                return await ReloadAsync(user!.Id);
            }

            ServerAchievementWebhookRoleIds = normalizedRoleIds;

            // The posted start and end strings are parsed into UTC hours, which are passed to
            // SaveWebhookSettingsAsync.
            if (!TryParseMuteWindow(ServerAchievementMuteStartUtc, ServerAchievementMuteEndUtc,
                    out var muteStartUtcHour, out var muteEndUtcHour, out var muteError))
            {
                StatusMessage = muteError;
                IsError = true;
                return await ReloadAsync(user!.Id);
            }

            try
            {
                // The webhook settings are saved before the routine-notices switch; both run
                // inside one try block, so an exception from either leads to the same generic
                // message.
                await SaveWebhookSettingsAsync(user!.Id, muteStartUtcHour, muteEndUtcHour, HttpContext.RequestAborted);
                await SaveRoutineNoticesAsync(user.Id, HttpContext.RequestAborted);
                StatusMessage = "Server settings saved successfully!";
                IsError = false;
                Logger.LogInformation("Server webhook settings updated for admin user {UserId}", user.Id);
            }
            catch (Exception ex)
            {
                // The exception is logged with the admin's id and the page still reloads and
                // renders rather than returning an error response.
                Logger.LogError(ex, "Error saving server webhook settings for admin user {UserId}", user!.Id);
                StatusMessage = "An error occurred while saving server settings. Please try again.";
                IsError = true;
            }

            return await ReloadAsync(user!.Id);
        }
    }
}
