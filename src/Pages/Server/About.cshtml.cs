/*
 * Backs an admin-only server information page. It reports the running version and update-check
 * status, checks the health of the SQLite databases, and counts how many users use each
 * notification feature. Every handler first calls EnsureAdminAccessAsync. The GET handler and the
 * database-check POST handler load update info, then database health, then stats, and render the
 * page directly. The update-preference POST handlers change stored settings, put a message in
 * TempData and redirect back to the page. ResolveBanner reads fields that LoadUpdateInfoAsync has
 * just set, and OfferedRelease depends on the resulting Status, so that load must come first.
 */
using System.Text.Json;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.Changelog;
using KavitaDiscordWeb.Services.Updates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Pages.Server;

/// <summary>
/// The attribute only requires a signed-in user; the admin check happens inside each handler
/// through EnsureAdminAccessAsync.
/// </summary>
[Authorize]
public class AboutModel : PageModel
{
    /// <summary>
    /// Passed to every ProbeOneAsync call, whether or not that target is the one being
    /// deep-checked.
    /// </summary>
    private static readonly TimeSpan DeepCheckBudget = TimeSpan.FromSeconds(25);

    private readonly AppDbContext _appContext;
    private readonly KavitaDbContext _kavitaContext;
    private readonly KavitaAdminService _kavitaAdminService;
    private readonly UserManager<AppUser> _userManager;
    private readonly AppVersionService _appVersion;
    private readonly UpdateNotificationStore _updateStore;
    private readonly UpdateManifestPoller _poller;
    private readonly SqliteDatabaseDiagnostics _sqliteDiagnostics;
    private readonly ChangelogService _changelog;
    private readonly ILogger<AboutModel> _logger;

    public AboutModel(
        AppDbContext appContext,
        KavitaDbContext kavitaContext,
        KavitaAdminService kavitaAdminService,
        UserManager<AppUser> userManager,
        AppVersionService appVersion,
        UpdateNotificationStore updateStore,
        UpdateManifestPoller poller,
        SqliteDatabaseDiagnostics sqliteDiagnostics,
        ChangelogService changelog,
        ILogger<AboutModel> logger)
    {
        _appContext = appContext;
        _kavitaContext = kavitaContext;
        _kavitaAdminService = kavitaAdminService;
        _userManager = userManager;
        _appVersion = appVersion;
        _updateStore = updateStore;
        _poller = poller;
        _sqliteDiagnostics = sqliteDiagnostics;
        _changelog = changelog;
        _logger = logger;
    }

    /// <summary>
    /// ResolveBanner picks exactly one of these values, using a fixed order of precedence.
    /// </summary>
    public enum UpdateBanner
    {
        UpToDate,
        Available,
        NeverChecked,
        CheckFailed,
        DevBuild,
        ChecksOff
    }

    public string CurrentVersion { get; private set; } = "unknown";
    public bool IsDevBuild { get; private set; }
    public string? BuildMetadata { get; private set; }
    public UpdateNotifyMode Mode { get; private set; }
    public SemVer? MutedThroughVersion { get; private set; }
    public int? MutedMajor { get; private set; }
    /// <summary>
    /// AvailableVersion and AvailableMajor read through this property, so use them only after
    /// LoadUpdateInfoAsync has assigned it.
    /// </summary>
    public UpdateCheckState UpdateState { get; private set; }
    public UpdateBanner Status { get; private set; }
    public bool InContainer { get; private set; }

    public string? AvailableVersion => UpdateState.LatestKnownVersionRaw;
    public int? AvailableMajor => UpdateState.LatestKnownVersion?.Major;

    /// <summary>
    /// Kept in TempData so the message set by a POST handler still shows on the page reached
    /// through RedirectToPage.
    /// </summary>
    [TempData]
    public string? StatusMessage { get; set; }

    public ChangelogRelease? CurrentRelease => _changelog.CurrentRelease;

    /// <summary>
    /// Parses the stored release-notes markdown again on every read and takes the first release.
    /// The result is null unless the banner is Available, and also null when parsing yields no
    /// releases.
    /// </summary>
    public ChangelogRelease? OfferedRelease => Status == UpdateBanner.Available
        ? ChangelogParser.Parse(UpdateState.LatestKnownNotesMarkdown).FirstOrDefault()
        : null;

    /// <summary>
    /// Removes the current release by reference identity, so only that exact instance is dropped. A
    /// new array is built on every access.
    /// </summary>
    public IReadOnlyList<ChangelogRelease> OtherReleases =>
        CurrentRelease is null
            ? _changelog.Releases
            : _changelog.Releases.Where(release => !ReferenceEquals(release, CurrentRelease)).ToArray();

    public int WatchingCount { get; private set; }
    public int CatchUpConfiguredCount { get; private set; }
    public int PublishingConfiguredCount { get; private set; }
    public int CustomWebhookCount { get; private set; }
    public int HiddenCount { get; private set; }
    public int UsersMonitoring { get; private set; }
    public int SeriesMonitored { get; private set; }
    public int WatchlistRowCount { get; private set; }
    public int TotalUsers { get; private set; }
    public bool StatsLoadFailed { get; private set; }

    /// <summary>
    /// Stays null on a plain GET. It is set only when every probe succeeds, so the page can tell
    /// which target got the deep check.
    /// </summary>
    public string? DeepCheckedKey { get; private set; }
    public bool DatabaseProbeFailed { get; private set; }
    public IReadOnlyList<SqliteDatabaseDiagnostics.ProbeResult> DatabaseProbes { get; private set; } =
        Array.Empty<SqliteDatabaseDiagnostics.ProbeResult>();

    public IReadOnlyList<EventSubscriptionStat> EventSubscriptionStats { get; private set; } =
        Array.Empty<EventSubscriptionStat>();

    /// <summary>
    /// Passes a null deep key, so targets get only the ordinary probe.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(CancellationToken cancellationToken)
    {
        var (_, failure) = await EnsureAdminAccessAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Each step handles failure differently. Exceptions from LoadUpdateInfoAsync are not
        // caught, LoadDatabaseHealthAsync catches its own, and stats failures only set
        // StatsLoadFailed so the rest of the page still renders.
        await LoadUpdateInfoAsync(cancellationToken);
        await LoadDatabaseHealthAsync(deepKey: null, cancellationToken);
        try
        {
            await LoadStatsAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load server stats");
            StatsLoadFailed = true;
        }

        return Page();
    }

    /// <summary>
    /// The posted key chooses which single target gets the deep probe. The handler renders the page
    /// instead of redirecting, so the probe results, which are not kept anywhere, can still be
    /// shown.
    /// </summary>
    public async Task<IActionResult> OnPostCheckDatabaseAsync(string? key, CancellationToken cancellationToken)
    {
        var (_, failure) = await EnsureAdminAccessAsync();
        if (failure is not null)
        {
            return failure;
        }

        await LoadUpdateInfoAsync(cancellationToken);
        await LoadDatabaseHealthAsync(key, cancellationToken);
        try
        {
            await LoadStatsAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load server stats");
            StatsLoadFailed = true;
        }

        return Page();
    }

    /// <summary>
    /// Probes the targets one after another. An exception from any probe throws away all partial
    /// results: DatabaseProbes keeps its earlier value, which is empty on a fresh page model, and
    /// DatabaseProbeFailed is set.
    /// </summary>
    private async Task LoadDatabaseHealthAsync(string? deepKey, CancellationToken cancellationToken)
    {
        try
        {
            var targets = await _sqliteDiagnostics.GetTargetsAsync(cancellationToken);
            var probes = new List<SqliteDatabaseDiagnostics.ProbeResult>(targets.Count);
            foreach (var target in targets)
            {
                // The match is exact and case-sensitive, so a key that differs only in letter case
                // gets no deep check.
                var deep = string.Equals(target.Key, deepKey, StringComparison.Ordinal);
                probes.Add(await _sqliteDiagnostics.ProbeOneAsync(target, deep, DeepCheckBudget, cancellationToken));
            }

            // Assigned only after the loop finishes, so the page never shows a partial list.
            DatabaseProbes = probes;
            DeepCheckedKey = deepKey;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to probe SQLite database health");
            DatabaseProbeFailed = true;
        }
    }

    /// <summary>
    /// Refuses to poll when checks are Off, so turning checks off really stops all fetching. The
    /// true/false result of PollOnceAsync only chooses the message.
    /// </summary>
    public async Task<IActionResult> OnPostCheckNowAsync(CancellationToken cancellationToken)
    {
        var (_, failure) = await EnsureAdminAccessAsync();
        if (failure is not null)
        {
            return failure;
        }

        var prefs = await _updateStore.GetPreferencesAsync(cancellationToken);
        if (prefs.Mode == UpdateNotifyMode.Off)
        {
            StatusMessage = "Update checks are turned off. Turn them back on to check.";
            return RedirectToPage();
        }

        var ok = await _poller.PollOnceAsync(cancellationToken);
        StatusMessage = ok
            ? "Checked for updates."
            : "Couldn't reach the update server. See the last-checked note below.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostSetModeAsync(UpdateNotifyMode mode, CancellationToken cancellationToken)
    {
        var (user, failure) = await EnsureAdminAccessAsync();
        if (failure is not null)
        {
            return failure;
        }

        // The mode change and the watermark clearing are both saved by the single SaveChangesAsync
        // below, so they are stored together.
        await _updateStore.SetModeAsync(mode, user.Id, cancellationToken);
        if (mode == UpdateNotifyMode.Off)
        {
            // Turning checks off wipes any muting so re-enabling later
            // behaves like a clean install.
            await _updateStore.ClearWatermarksAsync(user.Id, cancellationToken);
        }

        await _updateStore.SaveChangesAsync(cancellationToken);
        // The default arm covers any bound enum value other than the three named ones.
        StatusMessage = mode switch
        {
            UpdateNotifyMode.All => "You'll be notified about all new versions.",
            UpdateNotifyMode.SecurityOnly => "You'll only be alerted about security releases.",
            UpdateNotifyMode.Off => "Update checks are off. Nothing will be fetched until you turn them back on.",
            _ => "Updated."
        };
        return RedirectToPage();
    }

    /// <summary>
    /// Checks that the string parses as a version but stores the raw string as posted.
    /// </summary>
    public async Task<IActionResult> OnPostSkipVersionAsync(string version, CancellationToken cancellationToken)
    {
        var (user, failure) = await EnsureAdminAccessAsync();
        if (failure is not null)
        {
            return failure;
        }

        if (!SemVer.TryParse(version, out _))
        {
            StatusMessage = "Couldn't skip that version.";
            return RedirectToPage();
        }

        await _updateStore.SetMutedThroughVersionAsync(version, user.Id, cancellationToken);
        await _updateStore.SaveChangesAsync(cancellationToken);
        StatusMessage = $"Skipping {version}. You'll be alerted again on the next release.";
        return RedirectToPage();
    }

    /// <summary>
    /// The message works out the next major line; for example, a major of 2 reads "Skipping the 2.x
    /// line" and "alerted when 3.0.0 arrives".
    /// </summary>
    public async Task<IActionResult> OnPostSkipMajorAsync(int major, CancellationToken cancellationToken)
    {
        var (user, failure) = await EnsureAdminAccessAsync();
        if (failure is not null)
        {
            return failure;
        }

        await _updateStore.SetMutedMajorAsync(major, user.Id, cancellationToken);
        await _updateStore.SaveChangesAsync(cancellationToken);
        StatusMessage = $"Skipping the {major}.x line. You'll be alerted when {major + 1}.0.0 arrives.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostClearSkipsAsync(CancellationToken cancellationToken)
    {
        var (user, failure) = await EnsureAdminAccessAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Makes the same call that turning checks off makes, clearing both the muted version and
        // the muted major.
        await _updateStore.ClearWatermarksAsync(user.Id, cancellationToken);
        await _updateStore.SaveChangesAsync(cancellationToken);
        StatusMessage = "Cleared skipped versions.";
        return RedirectToPage();
    }

    private async Task LoadUpdateInfoAsync(CancellationToken cancellationToken)
    {
        CurrentVersion = _appVersion.Version;
        IsDevBuild = _appVersion.IsDevBuild;
        BuildMetadata = _appVersion.BuildMetadata;
        // True only when the variable equals "true", ignoring case, so "TRUE" counts. An unset
        // variable gives false.
        InContainer = string.Equals(
            Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"),
            "true",
            StringComparison.OrdinalIgnoreCase);

        // Preferences are read once and the same object is passed to ResolveBanner, so Mode and
        // the banner always agree.
        var prefs = await _updateStore.GetPreferencesAsync(cancellationToken);
        Mode = prefs.Mode;
        MutedThroughVersion = prefs.MutedThroughVersion;
        MutedMajor = prefs.MutedMajor;
        UpdateState = await _updateStore.GetStateAsync(cancellationToken);
        Status = ResolveBanner(prefs);
    }

    private UpdateBanner ResolveBanner(UpdateNotifyPreferences prefs)
    {
        // A dev build always reads as a dev build, never "up to date" or
        // "update available": there is no meaningful comparison to make against
        // a `-dev` or `-test` version string, and pretending otherwise inverts
        // the actual situation (you are not on a published release, at all).
        if (IsDevBuild)
        {
            return UpdateBanner.DevBuild;
        }

        // "Off" being disabled is a deliberate state the admin chose, not a
        // failure; checked before NeverChecked so the two don't collide.
        if (prefs.Mode == UpdateNotifyMode.Off)
        {
            return UpdateBanner.ChecksOff;
        }

        // If the running version does not parse, local is null. Available can then never be
        // chosen, and a successful check falls through to UpToDate.
        var local = SemVer.TryParse(CurrentVersion, out var localVersion) ? localVersion : (SemVer?)null;

        // A missing last-check time takes priority over a failed check.
        if (UpdateState.LastCheckedAtUtc is null)
        {
            return UpdateBanner.NeverChecked;
        }

        if (!UpdateState.LastCheckOk)
        {
            return UpdateBanner.CheckFailed;
        }

        // For example, with a stored latest of 1.4.0 and a running 1.3.2, the comparison picks
        // Available. Equal or older stored versions give UpToDate.
        if (UpdateState.LatestKnownVersion is SemVer latest && local is SemVer current && latest > current)
        {
            return UpdateBanner.Available;
        }

        return UpdateBanner.UpToDate;
    }

    /// <summary>
    /// Label is display text, Source names the field or event type the count comes from, and
    /// EnabledUserCount counts distinct users.
    /// </summary>
    public sealed record EventSubscriptionStat(string Label, string Source, int EnabledUserCount);

    private async Task LoadStatsAsync(CancellationToken cancellationToken)
    {
        // Project the handful of columns these stats actually need rather than
        // pulling the whole tables just to count/classify them in memory.
        var watchlists = await _appContext.SeriesWatchlists
            .AsNoTracking()
            .Select(w => new
            {
                w.UserId,
                w.SeriesId,
                w.IsEnabled,
                w.IsHidden,
                w.PublishingStatusAlertsEnabled,
                w.AlertThresholdPercentage,
                w.WebhookUrl
            })
            .ToListAsync(cancellationToken);

        // These counts cover every row, including disabled and hidden ones, and each flag is
        // counted on its own.
        WatchlistRowCount = watchlists.Count;
        WatchingCount = watchlists.Count(w => w.IsEnabled);
        CatchUpConfiguredCount = watchlists.Count(w => w.AlertThresholdPercentage.HasValue);
        PublishingConfiguredCount = watchlists.Count(w => w.PublishingStatusAlertsEnabled);
        CustomWebhookCount = watchlists.Count(w => !string.IsNullOrWhiteSpace(w.WebhookUrl));
        HiddenCount = watchlists.Count(w => w.IsHidden);

        // A row counts as monitoring if any of the three alert kinds is on. A row that is only
        // hidden, or only has a custom webhook, does not count.
        var monitoringRows = watchlists.Where(w =>
            w.IsEnabled || w.AlertThresholdPercentage.HasValue || w.PublishingStatusAlertsEnabled);
        UsersMonitoring = monitoringRows.Select(w => w.UserId).Distinct().Count();
        SeriesMonitored = monitoringRows.Select(w => w.SeriesId).Distinct().Count();

        // Only enabled subscriptions are fetched, so disabled ones never appear in the per-type
        // counts.
        var subscriptions = await _appContext.EventSubscriptions
            .AsNoTracking()
            .Where(s => s.IsEnabled)
            .Select(s => new { s.EventType, s.UserId })
            .ToListAsync(cancellationToken);

        // Counts distinct users per event type; for example, two enabled rows for the same user
        // and type count as 1.
        var countsByType = subscriptions
            .GroupBy(s => s.EventType)
            .ToDictionary(g => g.Key, g => g.Select(s => s.UserId).Distinct().Count(), StringComparer.Ordinal);

        // NewChapterScope is a single per-user value, so count users at each
        // scope directly off NotificationSettings.
        var scopes = await _appContext.NotificationSettings
            .AsNoTracking()
            .Where(setting => setting.NewChapterScope != NewChapterScope.Off)
            .Select(setting => setting.NewChapterScope)
            .ToListAsync(cancellationToken);

        // New Series falls back to 0 when no enabled subscription of that type exists. The
        // new-chapter rows count settings by scope, not subscriptions. The last two rows count
        // distinct users over all watchlist rows, not only enabled ones.
        EventSubscriptionStats = new[]
        {
            new EventSubscriptionStat("New Series", nameof(EventTypes.NewSeries), countsByType.GetValueOrDefault(nameof(EventTypes.NewSeries))),
            new EventSubscriptionStat("New Chapters (watched)", "NewChapterScope.WatchedOnly", scopes.Count(scope => scope == NewChapterScope.WatchedOnly)),
            new EventSubscriptionStat("New Chapters (all libraries)", "NewChapterScope.Everything", scopes.Count(scope => scope == NewChapterScope.Everything)),
            new EventSubscriptionStat(
                "Catch-up Reminders",
                "SeriesWatchlist.AlertThresholdPercentage",
                watchlists.Where(w => w.AlertThresholdPercentage.HasValue).Select(w => w.UserId).Distinct().Count()),
            new EventSubscriptionStat(
                "Publishing Status",
                "SeriesWatchlist.PublishingStatusAlertsEnabled",
                watchlists.Where(w => w.PublishingStatusAlertsEnabled).Select(w => w.UserId).Distinct().Count())
        };

        // Counted from the Kavita database, not the app database, and done last. An exception in
        // any earlier query skips it, and StatsLoadFailed is set instead.
        TotalUsers = await _kavitaContext.Users.CountAsync(cancellationToken);
    }

    /// <summary>
    /// Resolves the signed-in user and checks that they are an admin; returns a
    /// redirect to the login page or the settings page when they are not.
    /// </summary>
    private async Task<(AppUser User, IActionResult? Failure)> EnsureAdminAccessAsync()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
        {
            // The user half is null! whenever Failure is set, so callers must return Failure
            // before they touch the user.
            return (null!, RedirectToPage("/Login"));
        }

        // A signed-in user who is not an admin is sent to the settings page, not the login page.
        var isAdmin = await _kavitaAdminService.IsAdminUserAsync(user.Id);
        return isAdmin
            ? (user, null)
            : (null!, RedirectToPage("/Settings/Index"));
    }
}
