/*
 * Serves a signed-in user's notification settings page, backed by the EF context. A GET fills
 * read-only display properties through LoadAsync, and the main POST validates and saves two
 * webhook channels, then redirects. Named handlers take JSON bodies to toggle the NewSeries
 * subscription, set the new-chapter scope, pause alert kinds and send a test message, each
 * answering with JSON. Every write to the per-user settings row goes through
 * GetOrCreateSettingsAsync, which creates the row on first use. Per-series webhook URLs reach the
 * page only as labels from DescribeWebhook.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.Notifications;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Pages.Settings;

[Authorize]
public class NotificationsModel : PageModel
{
    /// <summary>
    /// Injected per request; every handler reads and writes through the same context, so one
    /// SaveChangesAsync commits all tracked changes made in a handler.
    /// </summary>
    private readonly AppDbContext _appContext;
    private readonly UserManager<AppUser> _userManager;
    private readonly DiscordWebhookService _webhookService;
    private readonly LibraryAccessService _libraryAccessService;
    private readonly NotificationBaselineService _baselineService;
    private readonly ILogger<NotificationsModel> _logger;

    /// <summary>
    ///     Event types a reader can switch on or off from this page.
    /// </summary>
    private static readonly HashSet<string> ReaderEventTypes = new(StringComparer.Ordinal)
    {
        "NewSeries"
    };

    public NotificationsModel(
        AppDbContext appContext,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        LibraryAccessService libraryAccessService,
        NotificationBaselineService baselineService,
        ILogger<NotificationsModel> logger)
    {
        _appContext = appContext;
        _userManager = userManager;
        _webhookService = webhookService;
        _libraryAccessService = libraryAccessService;
        _baselineService = baselineService;
        _logger = logger;
    }

    /// <summary>
    /// Display state filled by LoadAsync; it is not bound from the request, so after a failed POST
    /// it holds only what LoadAsync reloads.
    /// </summary>
    public bool NewSeriesEnabled { get; set; }
    public NewChapterScope NewChapterScope { get; set; }
    public DateTime? CatchUpPausedUntilUtc { get; set; }
    public DateTime? PublishingPausedUntilUtc { get; set; }
    public int CatchUpSeriesCount { get; set; }
    public int PublishingSeriesCount { get; set; }
    public int WatchedSeriesCount { get; set; }

    /// <summary>
    ///     Whether each route currently has a saved webhook channel.
    /// </summary>
    public bool HasReadingChannel { get; set; }

    public bool HasAchievementChannel { get; set; }

    /// <summary>
    /// True only when LoadBroadcastLibraryNamesAsync found at least one broadcast library this user
    /// can access.
    /// </summary>
    public bool HasBroadcastLibraries => BroadcastLibraryNames.Count > 0;

    /// <summary>
    /// Only these two properties are bound from the main form POST; blank input means clear the
    /// channel.
    /// </summary>
    [BindProperty]
    public string? GlobalWebhookUrl { get; set; }

    [BindProperty]
    public string? AchievementWebhookUrl { get; set; }

    /// <summary>
    /// TempData lets the message survive the RedirectToPage after a successful save; on the error
    /// path the page renders directly with it set.
    /// </summary>
    [TempData]
    public string? StatusMessage { get; set; }

    [TempData]
    public bool IsError { get; set; }

    public int SeriesWithOwnChannelCount => SeriesOverrides.Count;

    /// <summary>
    ///     Readable names of the libraries set to broadcast that this person can access.
    /// </summary>
    public IReadOnlyList<string> BroadcastLibraryNames { get; set; } = Array.Empty<string>();

    public IReadOnlyList<SeriesOverride> SeriesOverrides { get; set; } = Array.Empty<SeriesOverride>();

    /// <summary>
    /// ChannelLabel comes from DescribeWebhook, so the override list never carries a full webhook
    /// URL.
    /// </summary>
    public record SeriesOverride(int SeriesId, string SeriesName, string ChannelLabel);

    public bool IsCatchUpPaused => SeriesUpdateCheckService.IsPaused(CatchUpPausedUntilUtc, DateTime.UtcNow);
    public bool IsPublishingPaused => SeriesUpdateCheckService.IsPaused(PublishingPausedUntilUtc, DateTime.UtcNow);

    /// <summary>
    /// Instance wrapper so the view can call the static formatter.
    /// </summary>
    public string DescribePauseFor(DateTime? pausedUntilUtc) => DescribePause(pausedUntilUtc);

    /// <summary>
    ///     How far ahead a pause is stored when it should last until turned back on.
    /// </summary>
    private static readonly TimeSpan IndefinitePause = TimeSpan.FromDays(18_250);

    /// <summary>
    /// Any value more than five years ahead is shown as indefinite, which covers the 18,250-day
    /// (about 50-year) value stored for an open-ended pause.
    /// </summary>
    public static string DescribePause(DateTime? pausedUntilUtc)
    {
        // Null means not paused, so the caller gets an empty string.
        if (pausedUntilUtc is not { } until)
        {
            return string.Empty;
        }

        if (until > DateTime.UtcNow.AddYears(5))
        {
            return "until you turn it back on";
        }

        // Month abbreviation, day and 24-hour time, always labelled UTC.
        return $"until {until:MMM d, HH:mm} UTC";
    }

    /// <summary>
    /// With no resolvable user the page renders with its default values.
    /// </summary>
    public async Task OnGetAsync()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return;
        }

        // The first render pre-fills the channel inputs from the stored URLs.
        await LoadAsync(user.Id, includeChannelFields: true);
    }

    /// <summary>
    ///     <paramref name="includeChannelFields" /> pre-fills the channel inputs on initial render;
    ///     after a POST it is false so the inputs keep exactly what the person just typed.
    /// </summary>
    private async Task LoadAsync(int userId, bool includeChannelFields)
    {
        // Any failure is logged as a warning and the page still renders; properties not reached
        // keep their defaults.
        try
        {
            // True only when an enabled NewSeries row exists; a missing or disabled row both read
            // as off.
            NewSeriesEnabled = await _appContext.EventSubscriptions
                .AnyAsync(s => s.UserId == userId && s.EventType == "NewSeries" && s.IsEnabled);

            var settings = await _appContext.NotificationSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.UserId == userId);

            // Without a settings row the scope is Off and there are no pauses or channels.
            NewChapterScope = settings?.NewChapterScope ?? NewChapterScope.Off;
            CatchUpPausedUntilUtc = settings?.CatchUpAlertsPausedUntilUtc;
            PublishingPausedUntilUtc = settings?.PublishingAlertsPausedUntilUtc;
            // These flags reflect the stored values, not the form input, so they stay accurate
            // after a failed POST.
            HasReadingChannel = !string.IsNullOrWhiteSpace(settings?.GlobalWebhookUrl);
            HasAchievementChannel = !string.IsNullOrWhiteSpace(settings?.AchievementWebhookUrl);

            if (includeChannelFields)
            {
                GlobalWebhookUrl = settings?.GlobalWebhookUrl;
                AchievementWebhookUrl = settings?.AchievementWebhookUrl;
            }

            // Projects only the columns used below, so whole watchlist rows are not loaded.
            var watchlist = await _appContext.SeriesWatchlists
                .AsNoTracking()
                .Where(w => w.UserId == userId)
                .Select(w => new { w.SeriesId, w.SeriesName, w.IsEnabled, w.AlertThresholdPercentage, w.PublishingStatusAlertsEnabled, w.WebhookUrl })
                .ToListAsync();

            // The counts use different filters: watched counts only enabled rows, while the
            // catch-up and publishing counts include disabled rows too.
            WatchedSeriesCount = watchlist.Count(w => w.IsEnabled);
            CatchUpSeriesCount = watchlist.Count(w => w.AlertThresholdPercentage.HasValue);
            PublishingSeriesCount = watchlist.Count(w => w.PublishingStatusAlertsEnabled);

            // Rows with their own webhook are sorted by name ignoring case; a blank name becomes
            // for example "Series 42".
            SeriesOverrides = watchlist
                .Where(w => !string.IsNullOrWhiteSpace(w.WebhookUrl))
                .OrderBy(w => w.SeriesName, StringComparer.CurrentCultureIgnoreCase)
                .Select(w => new SeriesOverride(
                    w.SeriesId,
                    string.IsNullOrWhiteSpace(w.SeriesName) ? $"Series {w.SeriesId}" : w.SeriesName,
                    DescribeWebhook(w.WebhookUrl)))
                .ToList();

            BroadcastLibraryNames = await LoadBroadcastLibraryNamesAsync(userId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load notification settings");
        }
    }

    /// <summary>
    /// Takes every library assigned to a notification group, for any user, then keeps only those
    /// this user can access.
    /// </summary>
    private async Task<IReadOnlyList<string>> LoadBroadcastLibraryNamesAsync(int userId)
    {
        var broadcastLibraryIds = await _appContext.LibraryNotificationGroups
            .AsNoTracking()
            .Select(assignment => assignment.LibraryId)
            .ToListAsync();

        if (broadcastLibraryIds.Count == 0)
        {
            return Array.Empty<string>();
        }

        // The set removes duplicate assignments and makes the Contains check constant time.
        var broadcastSet = broadcastLibraryIds.ToHashSet();
        var accessibleLibraries = await _libraryAccessService.GetAccessibleLibrariesAsync(userId);

        // A library with no name is listed as, for example, "Library 7".
        return accessibleLibraries
            .Where(library => broadcastSet.Contains(library.Id))
            .Select(library => library.Name ?? $"Library {library.Id}")
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        // Both URLs are checked before anything is written, and the reading URL's error is
        // reported first.
        if (!string.IsNullOrWhiteSpace(GlobalWebhookUrl) && !_webhookService.IsValidDiscordWebhookUrl(GlobalWebhookUrl))
        {
            return await InvalidChannelAsync(user.Id,
                "That reading updates URL isn't a Discord webhook. It should look like https://discord.com/api/webhooks/...");
        }

        if (!string.IsNullOrWhiteSpace(AchievementWebhookUrl)
            && !_webhookService.IsValidDiscordWebhookUrl(AchievementWebhookUrl))
        {
            return await InvalidChannelAsync(user.Id,
                "That achievements URL isn't a Discord webhook. It should look like https://discord.com/api/webhooks/...");
        }

        try
        {
            var settings = await GetOrCreateSettingsAsync(user.Id);

            // Stored trimmed, or null when blank, so HasReadingChannel and HasAchievementChannel
            // stay false for whitespace.
            settings.GlobalWebhookUrl = string.IsNullOrWhiteSpace(GlobalWebhookUrl) ? null : GlobalWebhookUrl.Trim();
            settings.AchievementWebhookUrl = string.IsNullOrWhiteSpace(AchievementWebhookUrl) ? null : AchievementWebhookUrl.Trim();
            settings.UpdatedAt = DateTime.UtcNow;

            // Success then leads to a redirect, so a browser refresh does not resubmit the form.
            await _appContext.SaveChangesAsync();
            StatusMessage = "Channels saved.";
            IsError = false;
            _logger.LogInformation("Notification channels updated for user {UserId}", user.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save notification channels for user {UserId}", user.Id);
            // A save failure re-renders the page the same way as a validation error.
            return await InvalidChannelAsync(user.Id, "Something went wrong saving those channels. Try again.");
        }

        return RedirectToPage();
    }

    /// <summary>
    /// Reloads with includeChannelFields false so the inputs keep the rejected text, then renders
    /// instead of redirecting.
    /// </summary>
    private async Task<IActionResult> InvalidChannelAsync(int userId, string message)
    {
        StatusMessage = message;
        IsError = true;
        await LoadAsync(userId, includeChannelFields: false);
        return Page();
    }

    public async Task<IActionResult> OnPostToggleEventAsync([FromBody] ToggleEventRequest request)
    {
        // The allow-list is checked before the user lookup and compares ordinally, so "newseries"
        // gets a 400.
        if (string.IsNullOrWhiteSpace(request.EventType) || !ReaderEventTypes.Contains(request.EventType))
        {
            return BadRequest();
        }

        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        try
        {
            var subscription = await _appContext.EventSubscriptions
                .FirstOrDefaultAsync(s => s.UserId == user.Id && s.EventType == request.EventType);
            // A missing row counts as previously disabled, so the first enable also counts as
            // turning it on.
            var wasEnabled = subscription?.IsEnabled ?? false;

            // The baseline runs before SaveChangesAsync, so settings-row changes and the
            // subscription change commit together, and a failure here skips both.
            if (NotificationBaselineService.BecameActive(wasEnabled, request.IsEnabled)
                && request.EventType == "NewSeries")
            {
                var settingsRow = await GetOrCreateSettingsAsync(user.Id);
                // Passes the request's abort token, so a cancelled request can stop the baseline
                // work.
                await _baselineService.InitializeNewSeriesAsync(settingsRow, HttpContext.RequestAborted);
                settingsRow.UpdatedAt = DateTime.UtcNow;
            }

            // The first toggle creates the row; later toggles update it in place.
            if (subscription == null)
            {
                _appContext.EventSubscriptions.Add(new EventSubscription
                {
                    UserId = user.Id,
                    EventType = request.EventType,
                    IsEnabled = request.IsEnabled,
                    CreatedAt = DateTime.UtcNow
                });
            }
            else
            {
                subscription.IsEnabled = request.IsEnabled;
                subscription.UpdatedAt = DateTime.UtcNow;
            }

            await _appContext.SaveChangesAsync();
            return new JsonResult(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle event subscription {EventType} for user {UserId}", request.EventType, user.Id);
            return StatusCode(500);
        }
    }

    public async Task<IActionResult> OnPostSetChapterScopeAsync([FromBody] SetChapterScopeRequest request)
    {
        // Rejects integers outside the enum before the cast; for example a Scope of 99 returns
        // 400.
        if (!Enum.IsDefined(typeof(NewChapterScope), request.Scope))
        {
            return BadRequest();
        }

        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        try
        {
            var settings = await GetOrCreateSettingsAsync(user.Id);

            var newScope = (NewChapterScope)request.Scope;
            // Compares the stored scope against the new one, so this check must run before the
            // assignment below overwrites it.
            if (NotificationBaselineService.ChangedToScope(settings.NewChapterScope, newScope, NewChapterScope.Everything))
            {
                await _baselineService.InitializeAllChaptersAsync(settings, HttpContext.RequestAborted);
            }

            settings.NewChapterScope = newScope;
            settings.UpdatedAt = DateTime.UtcNow;

            await _appContext.SaveChangesAsync();
            return new JsonResult(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set new-chapter scope for user {UserId}", user.Id);
            return StatusCode(500);
        }
    }

    public async Task<IActionResult> OnPostSetPauseAsync([FromBody] SetPauseRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        // Kind must match one of the two lowercase strings exactly.
        if (request.Kind is not ("catchup" or "publishing"))
        {
            return BadRequest();
        }

        // Only the upper bound is checked because negative counts are valid.
        if (request.Days > 3650)
        {
            return BadRequest();
        }

        // Zero resumes notifications at once; a negative count pauses them until turned back on.
        DateTime? pausedUntil = request.Days switch
        {
            > 0 => DateTime.UtcNow.AddDays(request.Days),
            0 => null,
            _ => DateTime.UtcNow.Add(IndefinitePause)
        };

        try
        {
            var settings = await GetOrCreateSettingsAsync(user.Id);
            if (request.Kind == "catchup")
            {
                settings.CatchUpAlertsPausedUntilUtc = pausedUntil;
            }
            else
            {
                settings.PublishingAlertsPausedUntilUtc = pausedUntil;
            }

            settings.UpdatedAt = DateTime.UtcNow;
            await _appContext.SaveChangesAsync();

            // The summary uses the same formatter as the page, so the client can update its label
            // without reloading.
            return new JsonResult(new
            {
                success = true,
                paused = pausedUntil.HasValue,
                summary = DescribePause(pausedUntil)
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set {Kind} pause for user {UserId}", request.Kind, user.Id);
            return StatusCode(500);
        }
    }

    public async Task<IActionResult> OnPostTestRouteAsync([FromBody] TestRouteRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        // Read-only lookup; settings may be null when the user has never saved anything, and it is
        // handed to the resolvers as is.
        var settings = await _appContext.NotificationSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.UserId == user.Id);

        // Any route value other than "achievements" is tested as the reading-updates route.
        var (webhookUrl, routeLabel) = request.Route == "achievements"
            ? (NotificationRouter.ResolveAchievementDestination(settings), "achievements")
            : (NotificationRouter.ResolveReaderDestination(settings, null), "reading updates");

        // With no resolved destination nothing is sent, and the JSON explains which channel is
        // missing.
        if (string.IsNullOrWhiteSpace(webhookUrl))
        {
            return new JsonResult(new { success = false, message = $"No {routeLabel} channel is set yet \u2014 add a webhook on the Discord page first." });
        }

        var sent = await _webhookService.SendServerMessageNotificationAsync(
            webhookUrl,
            "\u2705 Marginalia test message",
            $"This is where your **{routeLabel}** will be posted.",
            false,
            new List<DiscordWebhookService.ServerMessageField>
            {
                new("Sent by", user.UserName ?? $"User {user.Id}", true)
            });

        // The sent flag from the webhook service decides both the success value and the message.
        return new JsonResult(new
        {
            success = sent,
            message = sent
                ? "Test message sent — check the channel."
                : "Discord rejected the test message. Double-check the webhook URL."
        });
    }

    private async Task<NotificationSettings> GetOrCreateSettingsAsync(int userId)
    {
        // Tracked query (unlike the read-only loads), so callers' edits are saved by their
        // SaveChangesAsync.
        var settings = await _appContext.NotificationSettings.FirstOrDefaultAsync(s => s.UserId == userId);
        if (settings == null)
        {
            settings = new NotificationSettings
            {
                UserId = userId,
                CreatedAt = DateTime.UtcNow
            };
            // The new row is only added to the context; it is written when the caller saves.
            _appContext.NotificationSettings.Add(settings);
        }

        return settings;
    }

    // ---- person-facing labels (the webhook URL is a credential; never echo it back whole) -----

    /// <summary>
    ///     Reduces a webhook URL to a short label without echoing its token. Discord webhook URLs are
    ///     <c>https://discord.com/api/webhooks/{id}/{token}</c>, so only the last characters of the
    ///     identifier segment after <c>webhooks</c> are shown.
    /// </summary>
    public static string DescribeWebhook(string webhookUrl)
    {
        if (!Uri.TryCreate(webhookUrl, UriKind.Absolute, out var uri))
        {
            return "Its own channel";
        }

        // For example, "/api/webhooks/123456789/abc" gives the segments api, webhooks, 123456789
        // and abc.
        var segments = uri.Segments.Select(segment => segment.Trim('/')).Where(segment => segment.Length > 0).ToArray();
        var webhookIndex = Array.FindIndex(segments, segment => string.Equals(segment, "webhooks", StringComparison.OrdinalIgnoreCase));
        // An address with no webhooks segment, or with nothing after it, gets the generic label.
        if (webhookIndex < 0 || webhookIndex + 1 >= segments.Length)
        {
            return "Its own channel";
        }

        var identifier = segments[webhookIndex + 1];
        // With the example identifier of nine characters, this returns "Webhook …456789"; an
        // identifier of six characters or fewer is shown whole.
        return identifier.Length > 6 ? $"Webhook …{identifier[^6..]}" : $"Webhook {identifier}";
    }

    /// <summary>
    /// Request bodies for the JSON handlers, bound with FromBody.
    /// </summary>
    public record ToggleEventRequest(string EventType, bool IsEnabled);
    public record SetChapterScopeRequest(int Scope);
    public record SetPauseRequest(string Kind, int Days);
    public record TestRouteRequest(string Route);
}
