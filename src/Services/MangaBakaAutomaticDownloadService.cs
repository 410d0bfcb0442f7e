/*
 * ExecuteAsync runs one check, works out the delay to the next daily slot, then waits on the
 * refresh signal. The result of that wait becomes the requested flag for the next check. Each
 * check and each delay computation uses its own DI scope. Settings are read once per check, and a
 * check is skipped while the progress store shows a download in progress. The settings rows
 * written after a download are saved together, and a series metadata cache refresh follows.
 */
using System.Globalization;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Keeps the managed MangaBaka database current without a click: it checks at start and then once a
/// day (at a per-install minute past midnight UTC), and downloads when MangaBaka has published a new
/// checksum or no managed database exists yet. A <see cref="MangaBakaRefreshSignal"/> request (managed
/// mode saved with no database) wakes it at once and downloads even when automatic downloads are off.
/// </summary>
public sealed class MangaBakaAutomaticDownloadService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly MangaBakaRefreshSignal _refreshSignal;
    private readonly MangaBakaDownloadProgressStore _progressStore;
    private readonly ILogger<MangaBakaAutomaticDownloadService> _logger;

    public MangaBakaAutomaticDownloadService(
        IServiceScopeFactory scopeFactory,
        MangaBakaRefreshSignal refreshSignal,
        MangaBakaDownloadProgressStore progressStore,
        ILogger<MangaBakaAutomaticDownloadService> logger)
    {
        _scopeFactory = scopeFactory;
        _refreshSignal = refreshSignal;
        _progressStore = progressStore;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // This is false on the first pass, so the start-up check follows the normal automatic
        // rules.
        var requested = false;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunOnceAsync(requested, stoppingToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                // Failures are logged and the loop continues. Only cancellation during shutdown
                // escapes and ends the service.
                _logger.LogError(exception, "The automatic MangaBaka download check failed");
            }

            TimeSpan delay;
            using (var scope = _scopeFactory.CreateScope())
            {
                delay = await GetDelayUntilNextCheckAsync(scope.ServiceProvider.GetRequiredService<AppDbContext>(), stoppingToken);
            }

            // The result of this wait is passed as requested to the next check.
            requested = await _refreshSignal.WaitAsync(delay, stoppingToken);
        }
    }

    private async Task RunOnceAsync(bool requested, CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var appContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var metadataService = scope.ServiceProvider.GetRequiredService<MangaBakaMetadataService>();
        // All settings whose keys start with mangabaka_ are read untracked in one query. Writes go
        // through UpsertAsync instead.
        var settings = await appContext.ApplicationSettings.AsNoTracking()
            .Where(setting => setting.Key.StartsWith("mangabaka_"))
            .ToDictionaryAsync(setting => setting.Key, setting => setting.Value, cancellationToken);

        var path = settings.GetValueOrDefault(ApplicationSetting.MangaBakaSeriesDatabasePathKey);
        // A missing or unparsable flag counts as on: "false" disables the feature, while an absent
        // value or "yes" leaves it enabled. The automatic-downloads flag follows the same rule.
        var enabled = !bool.TryParse(settings.GetValueOrDefault(ApplicationSetting.MangaBakaEnabledKey), out var isEnabled) || isEnabled;
        var automatic = !bool.TryParse(settings.GetValueOrDefault(ApplicationSetting.MangaBakaAutomaticDownloadsEnabledKey), out var isAutomatic) || isAutomatic;
        // A blank path counts as managed and means there is no database yet. hasManagedDatabase is
        // true only when a path is set, which past the guard means a managed path.
        var isManaged = string.IsNullOrWhiteSpace(path) || metadataService.IsManagedDatabasePath(path);
        var hasManagedDatabase = !string.IsNullOrWhiteSpace(path);
        // A manual path, a disabled feature, or automatic downloads switched off (unless the admin
        // just asked for the first managed download) leave the database alone.
        if (!enabled || !isManaged || (!automatic && !(requested && !hasManagedDatabase)) || _progressStore.Current.IsActive)
        {
            // Worked case: with automatic downloads off, a received signal and no path set, the
            // guard passes. The same case with a path already set returns here. A download the
            // progress store already shows as active also stops this check.
            return;
        }

        // When the published checksum is unavailable, the check ends without touching any
        // settings.
        var published = await metadataService.GetManagedDatabasePublishedChecksumAsync(cancellationToken);
        if (!published.IsAvailable)
        {
            _logger.LogInformation("Skipping the automatic MangaBaka download check: {Message}", published.ErrorMessage);
            return;
        }

        // As on the settings page, a checksum already downloaded is not fetched again, even when the
        // managed file has gone missing since.
        var storedChecksum = hasManagedDatabase ? settings.GetValueOrDefault(ApplicationSetting.MangaBakaSeriesDatabaseChecksumKey) : null;
        // With no path, storedChecksum is null and differs from any non-null published checksum,
        // so a download follows. A matching checksum only stamps the last-checked time.
        if (string.Equals(storedChecksum, published.Checksum, StringComparison.OrdinalIgnoreCase))
        {
            await UpsertAsync(appContext, ApplicationSetting.MangaBakaSeriesDatabaseLastCheckedAtKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), cancellationToken);
            await appContext.SaveChangesAsync(cancellationToken);
            return;
        }

        // The progress store is marked active before the download. Below, it ends as complete or
        // failed on every path except cancellation during shutdown.
        _progressStore.Start("Preparing automatic MangaBaka download...", true, null);
        try
        {
            var result = await metadataService.DownloadManagedDatabaseAsync(
                storedChecksum!,
                new Progress<MangaBakaMetadataService.ManagedDownloadProgress>(update => _progressStore.Report(update.Percent, update.Message)),
                cancellationToken);
            if (result.WasDownloaded)
            {
                // The downloaded-at time is also written as the last-checked time, so both
                // settings hold the same value after a download.
                var downloadedAt = result.DownloadedAtUtc!.Value.ToString("O", CultureInfo.InvariantCulture);
                await UpsertAsync(appContext, ApplicationSetting.MangaBakaSeriesDatabasePathKey, result.DatabasePath, cancellationToken);
                await UpsertAsync(appContext, ApplicationSetting.MangaBakaSeriesDatabaseDownloadedAtKey, downloadedAt, cancellationToken);
                await UpsertAsync(appContext, ApplicationSetting.MangaBakaSeriesDatabaseLastCheckedAtKey, downloadedAt, cancellationToken);
                await UpsertAsync(appContext, ApplicationSetting.MangaBakaSeriesDatabaseChecksumKey, result.Checksum!, cancellationToken);
                // The count rises by one from the stored value. A missing, unparsable or negative
                // value restarts it at 1.
                var count = int.TryParse(settings.GetValueOrDefault(ApplicationSetting.MangaBakaAutomaticDownloadCountKey), out var previous) && previous >= 0 ? previous + 1 : 1;
                await UpsertAsync(appContext, ApplicationSetting.MangaBakaAutomaticDownloadCountKey, count.ToString(CultureInfo.InvariantCulture), cancellationToken);
                // All five settings are saved together before the cache refresh, so a failed
                // refresh still leaves the new database recorded.
                await appContext.SaveChangesAsync(cancellationToken);
                _logger.LogInformation("Automatically downloaded the MangaBaka database (checksum {Checksum})", result.Checksum);

                var refresh = await scope.ServiceProvider.GetRequiredService<SeriesMetadataCacheService>().RefreshCacheAsync(cancellationToken);
                _logger.LogInformation(
                    "Refreshed series metadata cache after the automatic MangaBaka download: {RefreshedCount}/{CandidateCount} row(s) updated",
                    refresh.RefreshedSeriesCount,
                    refresh.CandidateSeriesCount);
            }

            // This is also reached when the service reports that nothing was downloaded, in which
            // case it uses the already-downloaded message.
            _progressStore.Complete(result.WasDownloaded
                ? "Downloaded the latest MangaBaka database automatically."
                : "This MangaBaka checksum has already been downloaded.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The failure is shown in the progress store and then rethrown so that ExecuteAsync
            // logs it.
            _progressStore.Fail($"Could not download the MangaBaka database automatically: {exception.Message}");
            throw;
        }
    }

    /// <summary>
    /// The next check is at the install's jitter minute past midnight UTC; the jitter is drawn once
    /// and stored.
    /// </summary>
    private static async Task<TimeSpan> GetDelayUntilNextCheckAsync(AppDbContext appContext, CancellationToken cancellationToken)
    {
        // The stored jitter is reused if it is an integer from 0 to the default maximum. Otherwise
        // a new value is drawn and saved.
        var stored = await appContext.ApplicationSettings
            .FirstOrDefaultAsync(setting => setting.Key == ApplicationSetting.MangaBakaSeriesDatabaseRefreshJitterMinutesKey, cancellationToken);
        if (!int.TryParse(stored?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var jitterMinutes)
            || jitterMinutes < 0 || jitterMinutes > ApplicationSetting.DefaultMangaBakaRefreshJitterMinutes)
        {
            // The upper bound of Random.Next is exclusive, so adding 1 lets the maximum itself be
            // drawn.
            jitterMinutes = Random.Shared.Next(0, ApplicationSetting.DefaultMangaBakaRefreshJitterMinutes + 1);
            await UpsertAsync(appContext, ApplicationSetting.MangaBakaSeriesDatabaseRefreshJitterMinutesKey, jitterMinutes.ToString(CultureInfo.InvariantCulture), cancellationToken);
            await appContext.SaveChangesAsync(cancellationToken);
        }

        var nowUtc = DateTime.UtcNow;
        // Worked example: jitter 37 at 00:10 UTC gives 00:37 today, 27 minutes away. At 09:00 it
        // gives 00:37 tomorrow, 15 h 37 min away. A slot equal to the current time also moves to
        // tomorrow.
        var next = nowUtc.Date.AddMinutes(jitterMinutes);
        if (next <= nowUtc)
        {
            next = next.AddDays(1);
        }

        return next - nowUtc;
    }

    /// <summary>
    /// Adds or updates a tracked settings row without saving, so the caller must save. A row added
    /// but not yet saved is not found by this query, so each key should be upserted at most once
    /// between saves.
    /// </summary>
    private static async Task UpsertAsync(AppDbContext appContext, string key, string value, CancellationToken cancellationToken)
    {
        var setting = await appContext.ApplicationSettings.FirstOrDefaultAsync(row => row.Key == key, cancellationToken);
        if (setting is null)
        {
            appContext.ApplicationSettings.Add(new ApplicationSetting { Key = key, Value = value, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
            return;
        }

        setting.Value = value;
        setting.UpdatedAt = DateTime.UtcNow;
    }
}
