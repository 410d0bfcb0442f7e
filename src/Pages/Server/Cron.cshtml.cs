/*
 * Admin page model for background jobs: it edits cron schedules, the server time zone and the scan
 * quiet period, runs jobs on demand and reports job status. Every handler first calls
 * EnsureAdminAccessAsync and stops with its redirect if one comes back. GET reads the stored
 * settings, resolved schedules and execution states into category groups of job cards. The POST
 * handlers stage ApplicationSetting changes on the shared context or enqueue work on
 * BackgroundJobQueue, then redirect. The result travels to the next GET as a TempData flash
 * message, and JobStatus returns a JSON snapshot of the queue.
 */
using System.Globalization;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.BackgroundJobs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using NodaTime;

namespace KavitaDiscordWeb.Pages.Server;

/// <summary>
/// Only requires a signed-in user; the admin check is made inside each handler instead, so the page
/// can send a non-admin somewhere useful rather than just denying access.
/// </summary>
[Authorize]
public class CronModel : PageModel
{
    private readonly AppDbContext _appContext;
    private readonly KavitaAdminService _kavitaAdminService;
    private readonly Microsoft.AspNetCore.Identity.UserManager<AppUser> _userManager;
    private readonly CronScheduleService _cronScheduleService;
    private readonly ServerTimeZoneService _serverTimeZoneService;
    private readonly BackgroundJobQueue _backgroundJobQueue;
    /// <summary>
    /// Registered jobs keyed by IBackgroundJob.Key with ordinal comparison; manual runs and
    /// refresh-all look jobs up here, and it also decides whether a scheduled card can be run on
    /// demand.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IBackgroundJob> _backgroundJobs;

    /// <summary>
    /// Bound from the form; a blank value is treated as "no override" and deletes the stored
    /// server_time_zone row on save.
    /// </summary>
    [BindProperty]
    public string ServerTimeZoneId { get; set; }

    [BindProperty]
    public int? ScanSettleWindowMinutes { get; set; }

    public static int MinSettleWindow => ApplicationSetting.MinScanSettleWindowMinutes;
    public static int MaxSettleWindow => ApplicationSetting.MaxScanSettleWindowMinutes;
    public static int QuickSettleWindow => ApplicationSetting.DefaultScanSettleQuickWindowMinutes;
    public static int QuickBurstMaxFiles => ApplicationSetting.ScanSettleQuickBurstMaxFiles;
    /// <summary>
    /// Falls back to the application default when nothing is bound or loaded, so the view always
    /// has a number to show.
    /// </summary>
    public int EffectiveSettleWindow => ScanSettleWindowMinutes ?? ApplicationSetting.DefaultScanSettleWindowMinutes;

    /// <summary>
    /// Posted schedule expressions keyed by definition SettingKey; a null value means "drop the
    /// override and use the default expression".
    /// </summary>
    [BindProperty]
    public Dictionary<string, string> ScheduleValues { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Enabled switches keyed like ScheduleValues; a key missing from the post counts as off.
    /// </summary>
    [BindProperty]
    public Dictionary<string, bool> ScheduleEnabled { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Computed from JobGroups on each access, so it stays empty until BuildJobGroups has run for
    /// this request.
    /// </summary>
    public IEnumerable<JobCardItem> ScheduledJobs =>
        JobGroups.SelectMany(group => group.Jobs).Where(job => job.HasSchedule);

    public IEnumerable<JobCardItem> RunnableJobs =>
        JobGroups.SelectMany(group => group.Jobs).Where(job => job.CanRunManually);

    public IReadOnlyList<JobGroup> JobGroups { get; private set; } = Array.Empty<JobGroup>();
    /// <summary>
    /// Starts as an empty snapshot so the view can render even if the queue was never read.
    /// </summary>
    public BackgroundJobQueueSnapshot JobQueueSnapshot { get; private set; }
        = new(new Dictionary<string, BackgroundJobStatus>(), null);
    public IReadOnlyDictionary<string, BackgroundJobExecutionState> JobExecutionStates { get; private set; }
        = new Dictionary<string, BackgroundJobExecutionState>(StringComparer.Ordinal);
    public string ServerTimeZoneDisplayName { get; private set; } = string.Empty;
    public string ServerTimeZoneSource { get; private set; } = string.Empty;
    public IReadOnlyList<string> AvailableTimeZoneIds { get; } = UserTimeZone.AllZoneIds;
    public string StatusMessage { get; private set; }
    public bool IsError { get; private set; }

    public CronModel(
        AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        Microsoft.AspNetCore.Identity.UserManager<AppUser> userManager,
        CronScheduleService cronScheduleService,
        ServerTimeZoneService serverTimeZoneService,
        BackgroundJobQueue backgroundJobQueue,
        IEnumerable<IBackgroundJob> backgroundJobs)
    {
        _appContext = appContext;
        _kavitaAdminService = kavitaAdminService;
        _userManager = userManager;
        _cronScheduleService = cronScheduleService;
        _serverTimeZoneService = serverTimeZoneService;
        _backgroundJobQueue = backgroundJobQueue;
        // Turns the injected jobs into a lookup; ToDictionary throws if two jobs share a Key, so
        // keys must be unique.
        _backgroundJobs = backgroundJobs.ToDictionary(job => job.Key, StringComparer.Ordinal);
    }

    public async Task<IActionResult> OnGetAsync()
    {
        var (user, accessResult) = await EnsureAdminAccessAsync();
        if (accessResult != null)
        {
            return accessResult;
        }

        // Reads the flash message before loading state; reading TempData consumes it, so it shows
        // once after the redirect.
        ReadFlashMessage();
        await LoadPageStateAsync();

        return Page();
    }

    public async Task<IActionResult> OnPostRunJobAsync(string jobKey)
    {
        var (user, accessResult) = await EnsureAdminAccessAsync();
        if (accessResult != null)
        {
            return accessResult;
        }

        // Rejects blank keys and keys with no registered job before anything is queued.
        if (string.IsNullOrWhiteSpace(jobKey) || !_backgroundJobs.TryGetValue(jobKey, out var job))
        {
            SetFlashMessage("That background job is not available in the current configuration.", true);
            return RedirectToPage();
        }

        // A false result is reported as "already queued or running" and flagged as an error
        // message.
        var started = _backgroundJobQueue.TryEnqueue(job.Key, user.Id, BackgroundJobTrigger.Manual);
        SetFlashMessage(started ? $"{job.DisplayName} was queued. You can leave this page while it runs." : $"{job.DisplayName} is already queued or running.", !started);
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var (user, accessResult) = await EnsureAdminAccessAsync();
        if (accessResult != null)
        {
            return accessResult;
        }

        // When the form has no about_stats_cron entry, it takes the posted statistics_cron value,
        // or the service default if that is also absent; TryAdd never overwrites a posted value. A
        // null statistics_cron is copied as null, which resets the about-stats schedule to its
        // default.
        ScheduleValues.TryAdd("about_stats_cron", ScheduleValues.TryGetValue("statistics_cron", out var fallback) ? fallback : CronScheduleService.DefaultAboutStatsCron);

        // Trims the id and maps blank to null, which SaveServerTimeZoneAsync treats as removing
        // the setting.
        var timeZoneId = string.IsNullOrWhiteSpace(ServerTimeZoneId) ? null : ServerTimeZoneId.Trim();
        if (timeZoneId != null && !UserTimeZone.IsKnown(timeZoneId))
        {
            SetFlashMessage($"Schedules were not saved: {timeZoneId} is not a known time zone.", true);
            return RedirectToPage();
        }

        // Comparisons with a null int? are false, so an empty quiet period passes here and is
        // later treated as "use the default".
        if (ScanSettleWindowMinutes < MinSettleWindow || ScanSettleWindowMinutes > MaxSettleWindow)
        {
            SetFlashMessage($"Schedules were not saved: the quiet period must be between {MinSettleWindow} and {MaxSettleWindow} minutes.", true);
            return RedirectToPage();
        }

        // Both calls only stage changes on the context; nothing is written until SaveChangesAsync
        // further down, so a later validation failure discards them.
        await SaveServerTimeZoneAsync(timeZoneId, user.Id);
        await SaveScanSettleWindowAsync(user.Id);

        var definitions = _cronScheduleService.GetDefinitions();
        // Collects the schedule key and its enabled key for every definition so one query loads
        // all existing rows.
        var settingKeys = definitions.SelectMany(definition => new[]
        {
            definition.SettingKey,
            CronScheduleService.EnabledSettingKey(definition.SettingKey)
        }).ToArray();
        // Loaded with tracking, so edits UpsertSetting makes to these entities are written by the
        // later SaveChangesAsync.
        var saved = await _appContext.ApplicationSettings
            .Where(setting => settingKeys.Contains(setting.Key))
            .ToDictionaryAsync(setting => setting.Key);

        foreach (var definition in definitions)
        {
            // Definitions absent from the post are left exactly as stored.
            if (!ScheduleValues.TryGetValue(definition.SettingKey, out var rawValue))
            {
                continue;
            }

            // When the normalized value is null, the default expression is the one validated and
            // checked for occurrences below.
            var normalized = CronScheduleService.NormalizeStoredValue(definition.SettingKey, rawValue);
            var enabled = ScheduleEnabled.TryGetValue(definition.SettingKey, out var enabledValue) && enabledValue;
            CronScheduleService.ValidationResult validation;
            // Null means clear the override, which is always valid; whitespace-only input is
            // rejected instead of being read as a reset.
            if (rawValue == null)
            {
                validation = CronScheduleService.ValidationResult.Success(null);
            }
            else if (string.IsNullOrWhiteSpace(rawValue))
            {
                validation = CronScheduleService.ValidationResult.Error("Enter a schedule or remove the saved override.");
            }
            else if (!BackgroundJobQueue.ValidateExpression(normalized ?? definition.DefaultExpression, definition.Mode))
            {
                validation = CronScheduleService.ValidationResult.Error("Enter a valid 5-part cron schedule.");
            }
            else
            {
                validation = CronScheduleService.ValidationResult.Success(normalized);
            }

            // The first invalid definition aborts the whole post, and the redirect skips
            // SaveChangesAsync, so no schedule, time zone or quiet-period change is written.
            if (!validation.IsValid)
            {
                SetFlashMessage($"{definition.DisplayName} was not saved: {validation.ErrorMessage}", true);
                return RedirectToPage();
            }

            // Checked against the default when no override is given, so a default that never fires
            // also parks the job.
            var neverOccurs = CronScheduleService.NeverOccurs(normalized ?? definition.DefaultExpression, definition.Mode);
            var enabledKey = CronScheduleService.EnabledSettingKey(definition.SettingKey);
            // Clearing an override while enabled is the stored default state, so both rows are
            // deleted rather than rewritten. Clearing while disabled falls to the else branch and
            // keeps a row with a null value plus enabled "false".
            if (rawValue == null && enabled)
            {
                if (saved.TryGetValue(definition.SettingKey, out var existingSchedule))
                {
                    _appContext.ApplicationSettings.Remove(existingSchedule);
                }

                if (saved.TryGetValue(enabledKey, out var existingPause))
                {
                    _appContext.ApplicationSettings.Remove(existingPause);
                }
            }
            else
            {
                // Stored as "false" when the switch is off or the expression never fires. For
                // example, an enabled job whose expression never matches is saved disabled.
                var enabledSetting = enabled && !neverOccurs ? "true" : "false";
                // A never-firing expression keeps the trimmed text as entered rather than its
                // normalized form; a null input stores a null value.
                var storedValue = rawValue == null ? null : (neverOccurs ? rawValue.Trim() : normalized);
                UpsertSetting(saved, definition.SettingKey, storedValue, user.Id);
                UpsertSetting(saved, enabledKey, enabledSetting, user.Id);
            }
        }

        try
        {
            // Reloads schedules, then queues the initial derived-data jobs. A null batch means
            // they were already queued or running, which changes only the wording of the success
            // message.
            await _cronScheduleService.RefreshAsync();
            var batch = _backgroundJobQueue.TryEnqueueBatch(BackgroundJobCoordinator.InitialJobKeys, user.Id);
            // A CronException raised before this line leaves all staged setting changes unwritten.
            await _appContext.SaveChangesAsync();
            SetFlashMessage(batch is null
                ? "Schedules were saved. Derived data is already queued or running and will use the new timing once recalculated."
                : "Schedules were saved. Derived data is being recalculated in the background.", false);
        }
        catch (CronException exception)
        {
            SetFlashMessage($"Schedules were not saved: {exception.Message}", true);
        }

        return RedirectToPage();

        // Updates the tracked row when one exists, otherwise adds a new one and records it in
        // savedSettings so a second call for the same key updates it instead of adding a
        // duplicate.
        void UpsertSetting(Dictionary<string, ApplicationSetting> savedSettings, string key, string? value, int userId)
        {
            if (savedSettings.TryGetValue(key, out var existing))
            {
                existing.Value = value;
                existing.UpdatedByUserId = userId;
                existing.UpdatedAt = DateTime.UtcNow;
                return;
            }

            var setting = new ApplicationSetting
            {
                Key = key,
                Value = value,
                UpdatedByUserId = userId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            _appContext.ApplicationSettings.Add(setting);
            savedSettings[key] = setting;
        }
    }

    public async Task<IActionResult> OnPostRefreshAllAsync()
    {
        var (user, accessResult) = await EnsureAdminAccessAsync();
        if (accessResult != null)
        {
            return accessResult;
        }

        // Only jobs that opt into refresh-all, ordered by RefreshAllOrder and then DisplayName, so
        // the queue sees them in a stable order.
        var jobKeys = _backgroundJobs.Values
            .Where(job => job.IncludeInRefreshAll)
            .OrderBy(job => job.RefreshAllOrder)
            .ThenBy(job => job.DisplayName)
            .Select(job => job.Key);

        // Null means every job was already queued or running; the message is then flagged as an
        // error, otherwise it reports how many jobs were queued.
        var batch = _backgroundJobQueue.TryEnqueueBatch(jobKeys, user.Id);
        SetFlashMessage(batch is null
            ? "All derived-data refresh jobs are already queued or running."
            : $"Queued {batch.Total:N0} derived-data refresh job(s). You can leave this page while they run.", batch is null);

        return RedirectToPage();
    }

    /// <summary>
    /// Polled as JSON, so a failed access check becomes a 401 JSON body instead of the redirect;
    /// signed-out users and non-admins get the same response.
    /// </summary>
    public async Task<IActionResult> OnGetJobStatusAsync()
    {
        var (_, accessResult) = await EnsureAdminAccessAsync();
        if (accessResult != null)
        {
            return new JsonResult(new { error = "unauthorized" }) { StatusCode = StatusCodes.Status401Unauthorized };
        }

        var snapshot = _backgroundJobQueue.GetSnapshot();
        // Only execution states that have succeeded at least once appear under recentRuns.
        var successfulRuns = await _appContext.BackgroundJobExecutionStates
            .AsNoTracking()
            .Where(state => state.LastSucceededAtUtc != null)
            .ToListAsync(HttpContext.RequestAborted);
        var resolvedTimeZone = await _serverTimeZoneService.ResolveAsync(HttpContext.RequestAborted);
        var zone = resolvedTimeZone.Zone;

        return new JsonResult(new
        {
            jobs = snapshot.Jobs.Values.Select(status => new
            {
                key = status.JobKey,
                state = status.State.ToString().ToLowerInvariant(),
                trigger = status.Trigger.ToString().ToLowerInvariant(),
                queuedAtUtc = status.QueuedAtUtc,
                startedAtUtc = status.StartedAtUtc,
                completedAtUtc = status.CompletedAtUtc,
                message = status.Message
            }),
            recentRuns = successfulRuns.Select(run => new
            {
                key = run.JobKey,
                completedAtUtc = AsUtcOffset(run.LastSucceededAtUtc!.Value),
                completedLocalDisplay = FormatInZone(run.LastSucceededAtUtc.Value, zone),
                completedUtcDisplay = FormatUtc(run.LastSucceededAtUtc.Value),
                trigger = DescribeTrigger(run.LastTrigger)
            }),
            latestBatch = snapshot.LatestBatch is null ? null : new
            {
                id = snapshot.LatestBatch.Id,
                total = snapshot.LatestBatch.Total,
                completed = snapshot.LatestBatch.Completed,
                active = snapshot.LatestBatch.IsActive,
                queuedAtUtc = snapshot.LatestBatch.QueuedAtUtc,
                completedAtUtc = snapshot.LatestBatch.CompletedAtUtc
            }
        });
    }

    /// <summary>
    /// Returns either the user with a null result or a null user with a redirect: /Login when
    /// nobody is signed in, and the settings page for users who are not Kavita admins.
    /// </summary>
    private async Task<(AppUser? User, IActionResult? AccessResult)> EnsureAdminAccessAsync()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return (null, RedirectToPage("/Login"));
        }

        var isAdmin = await _kavitaAdminService.IsAdminUserAsync(user.Id);
        if (!isAdmin)
        {
            return (null, RedirectToPage("/Settings/Index"));
        }

        return (user, null);
    }

    /// <summary>
    /// Fills every view property for GET. The form gets the raw stored time zone id, which may be
    /// null, while the display name and source come from the resolver.
    /// </summary>
    private async Task LoadPageStateAsync()
    {
        ServerTimeZoneId = await _appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == "server_time_zone")
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(HttpContext.RequestAborted);

        var rawSettleWindow = await _appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == "scan_settle_window_minutes")
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(HttpContext.RequestAborted);
        // A missing or unparsable stored value, for example a non-numeric string, falls back to
        // the default window.
        ScanSettleWindowMinutes = int.TryParse(rawSettleWindow,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var parsedSettleWindow)
            ? parsedSettleWindow
            : ApplicationSetting.DefaultScanSettleWindowMinutes;

        var resolvedTimeZone = await _serverTimeZoneService.ResolveAsync(HttpContext.RequestAborted);
        ServerTimeZoneDisplayName = resolvedTimeZone.Id;
        ServerTimeZoneSource = resolvedTimeZone.Source;

        var schedules = await _cronScheduleService.GetSchedulesAsync(HttpContext.RequestAborted);
        // Must run before BuildJobGroups and the CreateScheduledItem projection, because the
        // last-run helpers read JobExecutionStates.
        await LoadJobExecutionStatesAsync();
        BuildJobGroups(schedules.Select(schedule => CreateScheduledItem(schedule, resolvedTimeZone.Zone)).ToList(), resolvedTimeZone.Zone);
        // Prefills the form from the current cards, mapping an empty InputExpression to null so an
        // unchanged post keeps meaning "use the default".
        ScheduleValues = ScheduledJobs.ToDictionary(
            schedule => schedule.Key,
            schedule => !string.IsNullOrWhiteSpace(schedule.InputExpression)
                ? schedule.InputExpression
                : null,
            StringComparer.Ordinal);
        ScheduleEnabled = ScheduledJobs.ToDictionary(
            schedule => schedule.Key,
            schedule => schedule.IsEnabled,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds a card for one resolved schedule. It can run on demand only if a registered job uses
    /// the same key as the schedule setting, and InputExpression is empty when no override is
    /// configured.
    /// </summary>
    private JobCardItem CreateScheduledItem(CronScheduleResolution schedule, DateTimeZone zone)
    {
        return new JobCardItem(
            schedule.Definition.SettingKey,
            schedule.Definition.DisplayName,
            schedule.Definition.Description,
            schedule.Definition.Category,
            HasSchedule: true,
            CanRunManually: _backgroundJobs.ContainsKey(schedule.Definition.SettingKey),
            IncludeInRefreshAll: false,
            IdleMessage: "No manual run has been requested since this app started.",
            DefaultExpression: schedule.Definition.DefaultExpression,
            InputExpression: schedule.ConfiguredExpression ?? string.Empty,
            EffectiveExpression: schedule.EffectiveExpression,
            UsesDefaultExpression: schedule.UsesDefaultExpression,
            NextOccurrenceUtc: schedule.NextOccurrenceUtc,
            NextOccurrenceLocalDisplay: schedule.NextOccurrenceUtc.HasValue ? FormatInZone(schedule.NextOccurrenceUtc.Value, zone) : null,
            ValidationError: schedule.ValidationError,
            LastSucceededAtUtc: GetLastSucceededAtUtc(schedule.Definition.SettingKey),
            LastSucceededLocalDisplay: GetLastSucceededLocalDisplay(schedule.Definition.SettingKey, zone),
            LastTriggerDisplay: GetLastTriggerDisplay(schedule.Definition.SettingKey),
            AbandonedAttempts: GetAbandonedAttempts(schedule.Definition.SettingKey),
            IsEnabled: schedule.IsEnabled,
            NeverOccurs: schedule.NeverOccurs);
    }

    /// <summary>
    /// Jobs whose key matches a scheduled card are shown only on that card; the rest become manual
    /// cards. All cards are grouped by category and the groups ordered by the category value.
    /// </summary>
    private void BuildJobGroups(IReadOnlyList<JobCardItem> scheduledItems, DateTimeZone zone)
    {
        var scheduledKeys = scheduledItems.Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
        var manualItems = _backgroundJobs.Values
            .Where(job => !scheduledKeys.Contains(job.Key))
            .OrderBy(job => job.RefreshAllOrder)
            .ThenBy(job => job.DisplayName, StringComparer.Ordinal)
            .Select(job => new JobCardItem(
                job.Key,
                job.DisplayName,
                job.Description,
                job.Category,
                HasSchedule: false,
                CanRunManually: true,
                IncludeInRefreshAll: job.IncludeInRefreshAll,
                IdleMessage: "Runs automatically at startup and after managed database downloads.",
                DefaultExpression: string.Empty,
                InputExpression: string.Empty,
                EffectiveExpression: string.Empty,
                UsesDefaultExpression: false,
                NextOccurrenceUtc: null,
                NextOccurrenceLocalDisplay: null,
                ValidationError: null,
                LastSucceededAtUtc: GetLastSucceededAtUtc(job.Key),
                LastSucceededLocalDisplay: GetLastSucceededLocalDisplay(job.Key, zone),
                LastTriggerDisplay: GetLastTriggerDisplay(job.Key),
                AbandonedAttempts: GetAbandonedAttempts(job.Key)));

        JobGroups = scheduledItems
            .Concat(manualItems)
            .GroupBy(item => item.Category)
            .OrderBy(group => group.Key)
            .Select(group => new JobGroup(
                group.Key,
                BackgroundJobCategoryInfo.DisplayName(group.Key),
                BackgroundJobCategoryInfo.Description(group.Key),
                BackgroundJobCategoryInfo.Anchor(group.Key),
                group.ToList()))
            .ToList();
        // The queue snapshot is taken here so the cards and the snapshot describe the same moment.
        JobQueueSnapshot = _backgroundJobQueue.GetSnapshot();
    }

    private async Task LoadJobExecutionStatesAsync()
    {
        // Read without tracking and keyed by job key; duplicate job keys in the table would make
        // ToDictionaryAsync throw.
        JobExecutionStates = await _appContext.BackgroundJobExecutionStates
            .AsNoTracking()
            .ToDictionaryAsync(state => state.JobKey, StringComparer.Ordinal, HttpContext.RequestAborted);
    }

    /// <summary>
    /// Null when the job has no state row or has never succeeded; otherwise the stored time is read
    /// as UTC.
    /// </summary>
    private DateTimeOffset? GetLastSucceededAtUtc(string jobKey)
    {
        return JobExecutionStates.TryGetValue(jobKey, out var run) && run.LastSucceededAtUtc.HasValue
            ? AsUtcOffset(run.LastSucceededAtUtc.Value)
            : null;
    }

    private string? GetLastSucceededLocalDisplay(string jobKey, DateTimeZone zone)
    {
        return JobExecutionStates.TryGetValue(jobKey, out var run) && run.LastSucceededAtUtc.HasValue
            ? FormatInZone(run.LastSucceededAtUtc.Value, zone)
            : null;
    }

    /// <summary>
    /// The trigger is shown only alongside a recorded success, so a job that has only failed shows
    /// no trigger.
    /// </summary>
    private string? GetLastTriggerDisplay(string jobKey)
    {
        return JobExecutionStates.TryGetValue(jobKey, out var run) && run.LastSucceededAtUtc.HasValue
            ? DescribeTrigger(run.LastTrigger)
            : null;
    }

    private int GetAbandonedAttempts(string jobKey)
    {
        // Jobs with no state row count as zero abandoned attempts, which keeps them out of
        // crash-loop hold-back.
        return JobExecutionStates.TryGetValue(jobKey, out var run) ? run.ConsecutiveAbandonedAttempts : 0;
    }

    /// <summary>
    /// One category section of the page, carrying the category's display text, anchor and its cards
    /// in build order.
    /// </summary>
    public sealed record JobGroup(
        BackgroundJobCategory Category,
        string DisplayName,
        string Description,
        string Anchor,
        IReadOnlyList<JobCardItem> Jobs);

    /// <summary>
    /// View data for one job card. Manual cards rely on the defaults IsEnabled true and NeverOccurs
    /// false, and because IsPaused requires HasSchedule they never show as paused.
    /// </summary>
    public sealed record JobCardItem(
        string Key,
        string DisplayName,
        string Description,
        BackgroundJobCategory Category,
        bool HasSchedule,
        bool CanRunManually,
        bool IncludeInRefreshAll,
        string IdleMessage,
        string DefaultExpression,
        string InputExpression,
        string EffectiveExpression,
        bool UsesDefaultExpression,
        DateTimeOffset? NextOccurrenceUtc,
        string? NextOccurrenceLocalDisplay,
        string? ValidationError,
        DateTimeOffset? LastSucceededAtUtc,
        string? LastSucceededLocalDisplay,
        string? LastTriggerDisplay,
        int AbandonedAttempts,
        bool IsEnabled = true,
        bool NeverOccurs = false)
    {
        /// <summary>True when repeated abandoned attempts have put the job in a
        /// crash-loop hold-back.</summary>
        public bool IsHeldBackAfterCrashes => BackgroundJobCrashLoop.ShouldHoldBack(AbandonedAttempts);

        /// <summary>True when this job will never run because it was turned off
        /// or its expression never matches a future date.</summary>
        public bool IsPaused => HasSchedule && (!IsEnabled || NeverOccurs);

        /// <summary>Why the job is paused; null when it runs.</summary>
        public string? PausedReason => IsPaused
            ? IsEnabled
                ? "This expression never matches a future date, so the job is parked and will not run."
                : "Turned off. It will not run on a schedule until you switch it back on."
            : null;
    }

    /// <summary>
    /// TempData outlives the redirect, which is how each POST hands its result to the next GET.
    /// </summary>
    private void SetFlashMessage(string message, bool isError)
    {
        TempData["BackgroundJobsStatusMessage"] = message;
        TempData["BackgroundJobsStatusIsError"] = isError;
    }

    public string DescribeZone(string zoneId) => UserTimeZone.DescribeZone(zoneId);

    private void ReadFlashMessage()
    {
        StatusMessage = TempData["BackgroundJobsStatusMessage"] as string;
        // A missing or non-bool value is read as not an error.
        IsError = TempData["BackgroundJobsStatusIsError"] is bool value && value;
    }

    /// <summary>
    /// Null or the default window deletes the stored row. Otherwise the row is added, or updated
    /// only when the text differs. For example, posting 45 when "45" is stored leaves UpdatedAt
    /// unchanged.
    /// </summary>
    private async Task SaveScanSettleWindowAsync(int userId)
    {
        var saved = await _appContext.ApplicationSettings
            .FirstOrDefaultAsync(setting => setting.Key == "scan_settle_window_minutes");

        if (!ScanSettleWindowMinutes.HasValue
            || ScanSettleWindowMinutes.Value == ApplicationSetting.DefaultScanSettleWindowMinutes)
        {
            if (saved is not null)
            {
                _appContext.ApplicationSettings.Remove(saved);
            }

            return;
        }

        // Invariant culture keeps the stored text parseable by the invariant TryParse in
        // LoadPageStateAsync.
        var storedValue = ScanSettleWindowMinutes.Value.ToString(CultureInfo.InvariantCulture);
        if (saved is null)
        {
            _appContext.ApplicationSettings.Add(new ApplicationSetting
            {
                Key = "scan_settle_window_minutes",
                Value = storedValue,
                UpdatedByUserId = userId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            });
            return;
        }

        if (!string.Equals(saved.Value, storedValue, StringComparison.Ordinal))
        {
            saved.Value = storedValue;
            saved.UpdatedByUserId = userId;
            saved.UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// A null id deletes the stored zone. Otherwise it adds a row or updates the existing one only
    /// when the id changes under ordinal comparison, so casing differences count as changes.
    /// </summary>
    private async Task SaveServerTimeZoneAsync(string? normalizedTimeZoneId, int userId)
    {
        var saved = await _appContext.ApplicationSettings
            .FirstOrDefaultAsync(setting => setting.Key == "server_time_zone");

        if (normalizedTimeZoneId == null)
        {
            if (saved != null)
            {
                _appContext.ApplicationSettings.Remove(saved);
            }

            return;
        }

        if (saved == null)
        {
            _appContext.ApplicationSettings.Add(new ApplicationSetting
            {
                Key = "server_time_zone",
                Value = normalizedTimeZoneId,
                UpdatedByUserId = userId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            });
            return;
        }

        if (!string.Equals(saved.Value, normalizedTimeZoneId, StringComparison.Ordinal))
        {
            saved.Value = normalizedTimeZoneId;
            saved.UpdatedByUserId = userId;
            saved.UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Converts to a NodaTime instant, takes the local wall-clock time in the given zone and
    /// formats it without any offset or zone name.
    /// </summary>
    private static string FormatInZone(DateTimeOffset utcValue, DateTimeZone zone)
    {
        return Instant.FromDateTimeOffset(utcValue)
            .InZone(zone)
            .LocalDateTime
            .ToDateTimeUnspecified()
            .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The DateTime is treated as UTC whatever its Kind, through AsUtcOffset.
    /// </summary>
    private static string FormatInZone(DateTime utcValue, DateTimeZone zone)
    {
        return FormatInZone(AsUtcOffset(utcValue), zone);
    }

    private static string FormatUtc(DateTime utcValue)
    {
        return AsUtcOffset(utcValue).ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// SpecifyKind is needed because constructing a DateTimeOffset from an Unspecified or Local
    /// DateTime would apply the machine's local offset instead of zero.
    /// </summary>
    private static DateTimeOffset AsUtcOffset(DateTime value)
    {
        return new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc));
    }

    /// <summary>
    /// Text that does not parse as a trigger is shown as stored. Parsed values other than Scheduled
    /// and RefreshAll, including numeric strings Enum.TryParse accepts, display as "Manual".
    /// </summary>
    private static string DescribeTrigger(string rawTrigger)
    {
        return Enum.TryParse<BackgroundJobTrigger>(rawTrigger, out var trigger)
            ? trigger switch
            {
                BackgroundJobTrigger.Scheduled => "Scheduled",
                BackgroundJobTrigger.RefreshAll => "Refresh all",
                _ => "Manual"
            }
            : rawTrigger;
    }
}
