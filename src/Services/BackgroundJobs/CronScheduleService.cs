/*
 * Resolves each background job's cron schedule from a fixed list of definitions plus the override
 * and on/off switch stored in ApplicationSettings, and computes the next firing instant on the
 * server time zone's wall clock. Job loops call DelayUntilNextOccurrenceAsync over and over: it
 * reads the schedule afresh each call, sleeps at most one minute at a time, and returns true only
 * once the occurrence is reached. The one piece of shared mutable state is the refresh token
 * source. RefreshAsync cancels it to cut every pending wait short, so the next call reads the
 * changed settings. The jobs page uses GetSchedulesAsync and PreviewSchedule to show the same
 * resolution without waiting.
 */
using Cronos;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.BackgroundJobs;
using Microsoft.EntityFrameworkCore;
using NodaTime;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// The cron schedules of the background jobs: their definitions, and the overrides and on/off
/// switches stored in ApplicationSettings, evaluated on the server time zone's wall clock.
/// </summary>
public sealed class CronScheduleService
{
    /// <summary>
    /// Fires at minute 0 of every hour, the same expression as the Server Achievement Update
    /// default.
    /// </summary>
    public const string DefaultAboutStatsCron = "0 * * * *";

    /// <summary>
    /// Set as ValidationError whenever the effective expression fails to parse. Every definition
    /// uses CronFormat.Standard, which has five fields.
    /// </summary>
    private const string InvalidExpressionMessage = "Enter a valid 5-part cron schedule.";

    /// <summary>
    /// The longest a waiting job sleeps before it reads its schedule again, so a saved change is
    /// picked up even when the refresh signal came before the save was committed.
    /// </summary>
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Extra pause after a refresh signal ends a wait early; WaitAsync explains why it is needed.
    /// </summary>
    private static readonly TimeSpan RefreshSettleDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Every schedulable job. A job class takes its key, names and default from here through
    /// GetDefinition, so a new scheduled job adds its line to this list.
    /// </summary>
    private static readonly IReadOnlyList<CronScheduleDefinition> Definitions = new[]
    {
        new CronScheduleDefinition(ApplicationSetting.LibraryIngestScanCronKey, "Library Ingest Scan",
            "Looks for new files in the ingest folders and matches them to Kavita series.",
            "*/30 * * * *", CronFormat.Standard, BackgroundJobCategory.LibraryAndIngest),
        new CronScheduleDefinition(ApplicationSetting.LibraryIngestImportCronKey, "Library Ingest Import",
            "Moves matched ingest files into their Kavita series folders.",
            "0 4 * * *", CronFormat.Standard, BackgroundJobCategory.LibraryAndIngest),
        new CronScheduleDefinition(ApplicationSetting.LibraryInventoryScanCronKey, "Library Inventory Scan",
            "Records the series folders of the mapped libraries and matches them to Kavita and metadata series.",
            "0 1 * * *", CronFormat.Standard, BackgroundJobCategory.LibraryAndIngest),
        new CronScheduleDefinition(ApplicationSetting.SeriesMetadataCacheRefreshCronKey, "Series Metadata Cache Refresh",
            "Matches the series readers follow against the MangaBaka database and caches the result.",
            "0 3 * * *", CronFormat.Standard, BackgroundJobCategory.MetadataAndDiscovery),
        new CronScheduleDefinition(ApplicationSetting.DiscoverCacheRefreshCronKey, "Discover Recommendation Cache Refresh",
            "Fetches the MangaBaka \"readers also like\" lists the Discover page shows.",
            "0 5 * * *", CronFormat.Standard, BackgroundJobCategory.MetadataAndDiscovery),
        new CronScheduleDefinition(ApplicationSetting.CvDumpMatchCronKey, "ComicVine Match",
            "Matches comic series against the ComicVine dump.",
            "30 3 * * *", CronFormat.Standard, BackgroundJobCategory.MetadataAndDiscovery),
        new CronScheduleDefinition(ApplicationSetting.SeriesUpdateCheckCronKey, "Series Update Checks",
            "Finds new series and chapters in Kavita and sends the Discord digests and watchlist alerts.",
            "*/5 * * * *", CronFormat.Standard, BackgroundJobCategory.Notifications),
        new CronScheduleDefinition(ApplicationSetting.AchievementUserUpdateCronKey, "User Achievement Sweep",
            "Evaluates readers' progress and awards their achievements.",
            "*/15 * * * *", CronFormat.Standard, BackgroundJobCategory.Achievements),
        new CronScheduleDefinition(ApplicationSetting.ServerAchievementUpdateCronKey, "Server Achievement Update",
            "Evaluates the server-wide milestones and announces new ones.",
            "0 * * * *", CronFormat.Standard, BackgroundJobCategory.Achievements),
        new CronScheduleDefinition(ApplicationSetting.DatabaseBackupCronKey, "Database Backup",
            "Copies the application database into the backup folder and prunes old copies.",
            "0 2 * * *", CronFormat.Standard, BackgroundJobCategory.Maintenance),
        new CronScheduleDefinition(ApplicationSetting.UpdateNotificationCheckCronKey, "Update Notification Check",
            "Fetches the release manifest and tells the admins when a newer version ships.",
            "0 */8 * * *", CronFormat.Standard, BackgroundJobCategory.Maintenance)
    };

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ServerTimeZoneService _serverTimeZoneService;
    private readonly ILogger<CronScheduleService> _logger;
    /// <summary>
    /// Shared by every waiting job. A waiter takes this source's token before it reads its
    /// schedule. RefreshAsync swaps in a new source and cancels the old one, so only waits already
    /// in progress are woken; later waits use the new token.
    /// </summary>
    private CancellationTokenSource _refreshSignal = new();

    public CronScheduleService(
        IServiceScopeFactory scopeFactory,
        ServerTimeZoneService serverTimeZoneService,
        ILogger<CronScheduleService> logger)
    {
        _scopeFactory = scopeFactory;
        _serverTimeZoneService = serverTimeZoneService;
        _logger = logger;
    }

    /// <summary>
    /// Success may carry a null expression, meaning the default applies. Error never carries an
    /// expression.
    /// </summary>
    public sealed record ValidationResult(bool IsValid, string? Expression, string? ErrorMessage)
    {
        public static ValidationResult Success(string? expression) => new(true, expression, null);

        public static ValidationResult Error(string message) => new(false, null, message);
    }

    public IReadOnlyList<CronScheduleDefinition> GetDefinitions() => Definitions;

    /// <summary>
    /// Ordinal search of the list. An unknown key throws ArgumentException, so a job whose key is
    /// missing from the list fails as soon as it looks itself up.
    /// </summary>
    public CronScheduleDefinition GetDefinition(string settingKey) =>
        Definitions.FirstOrDefault(definition => definition.SettingKey == settingKey)
        ?? throw new ArgumentException($"No cron schedule is defined for '{settingKey}'.", nameof(settingKey));

    /// <summary>
    /// For example, key "X" gives "X_enabled". Resolve reads that value as a bool.
    /// </summary>
    public static string EnabledSettingKey(string settingKey) => settingKey + "_enabled";

    /// <summary>
    /// Trims and collapses whitespace. A blank value, or one equal to the job's default, is no
    /// override and gives null.
    /// </summary>
    public static string? NormalizeStoredValue(string settingKey, string? rawValue)
    {
        // Null, empty and whitespace-only values all mean "use the default".
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        // A null separator array splits on any whitespace. For example, "  0   4 *\t* * " becomes
        // "0 4 * * *", which equals the Library Ingest Import default and so gives null for that
        // key.
        var normalized = string.Join(' ', rawValue.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // A key with no definition has no default to compare against, so its normalized text is
        // returned unchanged.
        var definition = Definitions.FirstOrDefault(candidate => candidate.SettingKey == settingKey);
        return definition is not null && string.Equals(normalized, definition.DefaultExpression, StringComparison.Ordinal)
            ? null
            : normalized;
    }

    /// <summary>True for an expression that parses but matches no future date, e.g. 30 February.</summary>
    public static bool NeverOccurs(string expression, CronFormat mode) =>
        TryParse(expression, mode, out var cron) && cron.GetNextOccurrence(DateTime.UtcNow) is null;

    /// <summary>
    /// On false the out value is null, so callers must check the result before using it.
    /// </summary>
    internal static bool TryParse(string expression, CronFormat mode, out CronExpression cron)
    {
        try
        {
            cron = CronExpression.Parse(expression, mode);
            return true;
        }
        catch (CronFormatException)
        {
            cron = null!;
            return false;
        }
    }

    /// <summary>
    /// Throwing variant, used only for the built-in defaults, which are expected to parse.
    /// </summary>
    private static CronExpression Parse(string expression, CronFormat mode)
    {
        try
        {
            return CronExpression.Parse(expression, mode);
        }
        catch (CronFormatException exception)
        {
            throw new CronException($"'{expression}' is not a valid cron expression: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// Checks the built-in schedules and wakes every waiting job, so each one reads its schedule
    /// again.
    /// </summary>
    public Task RefreshAsync()
    {
        // A broken built-in default throws CronException here, before any waiter is woken.
        foreach (var definition in Definitions)
        {
            Parse(definition.DefaultExpression, definition.Mode);
        }

        // The exchange is atomic and returns the old source, which is then cancelled. Waiters
        // holding its token wake; anyone reading the field afterwards gets the new, uncancelled
        // one.
        Interlocked.Exchange(ref _refreshSignal, new CancellationTokenSource()).Cancel();
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<CronScheduleResolution>> GetSchedulesAsync(CancellationToken cancellationToken)
    {
        // One query fetches both keys of every definition, and each schedule is then resolved in
        // memory.
        var stored = await ReadStoredValuesAsync(Definitions, cancellationToken);
        var zone = (await _serverTimeZoneService.ResolveAsync(cancellationToken)).Zone;
        return Definitions.Select(definition => Resolve(definition, stored, zone)).ToList();
    }

    public async Task<CronScheduleResolution> ResolveScheduleAsync(CronScheduleDefinition definition, CancellationToken cancellationToken)
    {
        // Reads only this definition's override and switch.
        var stored = await ReadStoredValuesAsync(new[] { definition }, cancellationToken);
        var zone = (await _serverTimeZoneService.ResolveAsync(cancellationToken)).Zone;
        return Resolve(definition, stored, zone);
    }

    /// <summary>
    /// Resolves an expression that is not stored (yet). An invalid one reports its error and
    /// falls back to the default, as a stored invalid override does.
    /// </summary>
    public CronScheduleResolution PreviewSchedule(CronScheduleDefinition definition, string? expression, DateTimeZone zone, bool isEnabled) =>
        Evaluate(definition, expression, zone, isEnabled);

    /// <summary>
    /// For example, a stored "61 * * * *" stays as ConfiguredExpression but fails to parse. It sets
    /// the error, and the default becomes the effective expression, with UsesDefaultExpression
    /// true, so the page can show both.
    /// </summary>
    private static CronScheduleResolution Evaluate(CronScheduleDefinition definition, string? expression, DateTimeZone zone, bool isEnabled)
    {
        var configured = NormalizeStoredValue(definition.SettingKey, expression);
        var effective = configured ?? definition.DefaultExpression;
        string? validationError = null;
        if (!TryParse(effective, definition.Mode, out var cron))
        {
            validationError = InvalidExpressionMessage;
            effective = definition.DefaultExpression;
            cron = Parse(effective, definition.Mode);
        }

        // Computed even when the job is off, so NeverOccurs reflects the expression itself. Only
        // NextOccurrenceUtc is hidden by the switch.
        var next = NextOccurrence(cron, zone, DateTimeOffset.UtcNow);
        return new CronScheduleResolution(
            definition,
            configured,
            effective,
            UsesDefaultExpression: configured is null || validationError is not null,
            NextOccurrenceUtc: isEnabled ? next : null,
            validationError,
            isEnabled,
            NeverOccurs: next is null);
    }

    /// <summary>
    /// Waits for the job's next occurrence. True means it is due now; false means the wait ended
    /// early (the schedule may have changed, or the job is switched off) and the caller should ask
    /// again.
    /// </summary>
    public async Task<bool> DelayUntilNextOccurrenceAsync(CronScheduleDefinition definition, string serviceName, CancellationToken cancellationToken)
    {
        // Taken before the database read, so a refresh that arrives during the read still ends the
        // wait that follows.
        var refresh = Volatile.Read(ref _refreshSignal).Token;
        CronScheduleResolution resolution;
        try
        {
            resolution = await ResolveScheduleAsync(definition, cancellationToken);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Database or time zone failures are logged and retried after a wait. Cancellation by
            // the caller is excluded by the filter and propagates.
            _logger.LogWarning(exception, "{ServiceName} could not read its schedule; it will try again shortly.", serviceName);
            await WaitAsync(RecheckInterval, refresh, cancellationToken);
            return false;
        }

        // No next instant, because the job is off or the expression never fires again: poll once a
        // minute so that a change is noticed.
        if (resolution.NextOccurrenceUtc is not { } next)
        {
            await WaitAsync(RecheckInterval, refresh, cancellationToken);
            return false;
        }

        // Can be zero or negative if the occurrence passed during the read; WaitAsync then returns
        // at once.
        var delay = next - DateTimeOffset.UtcNow;
        // For example, with now at 03:30 and next at 04:00, the 30-minute delay exceeds one
        // minute. The job sleeps one minute, returns false and asks again, until the occurrence is
        // within a minute.
        if (delay > RecheckInterval)
        {
            await WaitAsync(RecheckInterval, refresh, cancellationToken);
            return false;
        }

        _logger.LogDebug("{ServiceName} runs next at {NextOccurrenceUtc:u} ({Expression}).", serviceName, next, resolution.EffectiveExpression);
        await WaitAsync(delay, refresh, cancellationToken);
        // True only when the wait ran its course: a refresh means the schedule must be read again,
        // and the clock check guards against waking early.
        return !refresh.IsCancellationRequested
            && !cancellationToken.IsCancellationRequested
            && DateTimeOffset.UtcNow >= next;
    }

    private static CronScheduleResolution Resolve(
        CronScheduleDefinition definition,
        IReadOnlyDictionary<string, string?> stored,
        DateTimeZone zone)
    {
        // A missing or unreadable switch leaves the job on.
        var isEnabled = !bool.TryParse(stored.GetValueOrDefault(EnabledSettingKey(definition.SettingKey)), out var enabled) || enabled;
        // An absent override key gives null, which Evaluate treats as the default.
        return Evaluate(definition, stored.GetValueOrDefault(definition.SettingKey), zone, isEnabled);
    }

    private async Task<IReadOnlyDictionary<string, string?>> ReadStoredValuesAsync(
        IEnumerable<CronScheduleDefinition> definitions,
        CancellationToken cancellationToken)
    {
        // Two keys per definition: the override and its "_enabled" switch.
        var keys = definitions
            .SelectMany(definition => new[] { definition.SettingKey, EnabledSettingKey(definition.SettingKey) })
            .ToArray();
        // A scope per read gives a DbContext that is disposed when the read ends. AsNoTracking
        // suits these read-only lookups.
        using var scope = _scopeFactory.CreateScope();
        var appContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        return await appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => keys.Contains(setting.Key))
            .ToDictionaryAsync(setting => setting.Key, setting => setting.Value, StringComparer.Ordinal, cancellationToken);
    }

    /// <summary>
    /// The expression is matched against the zone's wall clock, then mapped back to an instant; a
    /// wall time skipped by a clock change moves forward, and a repeated one takes the first
    /// instant still ahead.
    /// </summary>
    private static DateTimeOffset? NextOccurrence(CronExpression cron, DateTimeZone zone, DateTimeOffset fromUtc)
    {
        var from = Instant.FromDateTimeOffset(fromUtc);
        // The local wall time is marked as UTC so that Cronos, which needs a UTC-kind DateTime,
        // matches fields against the wall clock with no offset applied.
        var wall = DateTime.SpecifyKind(from.InZone(zone).LocalDateTime.ToDateTimeUnspecified(), DateTimeKind.Utc);
        // At most four wall occurrences are tried. Each later attempt starts from the previous
        // one, and if none maps to an instant after fromUtc the result is null.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            if (cron.GetNextOccurrence(wall) is not { } nextWall)
            {
                return null;
            }

            var local = LocalDateTime.FromDateTime(nextWall);
            var mapping = zone.MapLocal(local);
            // No mapping means the wall time falls in a gap and AtLeniently moves it forward. Two
            // mappings mean it is repeated, and the earlier instant is tried first. For example,
            // if the first 01:30 is already past, the second is returned.
            var candidates = mapping.Count switch
            {
                0 => new[] { zone.AtLeniently(local) },
                1 => new[] { mapping.First() },
                _ => new[] { mapping.First(), mapping.Last() }
            };
            foreach (var candidate in candidates)
            {
                // Strictly after the start instant, so an occurrence equal to now is never
                // returned again.
                if (candidate.ToInstant() > from)
                {
                    return candidate.ToInstant().ToDateTimeOffset();
                }
            }

            wall = nextWall;
        }

        return null;
    }

    /// <summary>
    /// Never throws on cancellation. Callers learn why it returned by checking their own tokens.
    /// </summary>
    private static async Task WaitAsync(TimeSpan delay, CancellationToken refresh, CancellationToken cancellationToken)
    {
        if (delay <= TimeSpan.Zero)
        {
            return;
        }

        // Either a refresh or the caller's cancellation ends the delay.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(refresh, cancellationToken);
        try
        {
            await Task.Delay(delay, linked.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The jobs page signals a refresh just before it saves, so the save gets a moment to
            // land before the schedule is read again.
            try
            {
                // Only the caller's token can cut this pause short; a second refresh cannot.
                await Task.Delay(RefreshSettleDelay, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
