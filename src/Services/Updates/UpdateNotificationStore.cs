/*
 * Reads and writes the update-notification settings, each kept as a string row in
 * ApplicationSettings under its own key, through one AppDbContext. The two Get methods each fetch
 * only their keys in one untracked query and parse every value leniently, so a missing or
 * malformed row gives null, false or the All mode rather than an error. Every write goes through
 * UpsertAsync, which changes or adds a tracked row; because reads skip the tracker, a Get called
 * before SaveChangesAsync still sees the database values, not the staged ones.
 */
using System.Globalization;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Updates;

/// <summary>
/// The update_* ApplicationSettings rows: the admins' preferences and the cached result of the
/// latest release check. The Set methods only stage their changes; SaveChangesAsync writes them.
/// </summary>
public sealed class UpdateNotificationStore
{
    /// <summary>
    /// Shared by every read and write; the staged rows live in its change tracker until
    /// SaveChangesAsync.
    /// </summary>
    private readonly AppDbContext _appContext;

    public UpdateNotificationStore(AppDbContext appContext)
    {
        _appContext = appContext;
    }

    public async Task<UpdateNotifyPreferences> GetPreferencesAsync(CancellationToken cancellationToken)
    {
        // Keys without a row are absent from the dictionary, so GetValueOrDefault yields null for
        // them.
        var values = await ReadAsync(cancellationToken,
            ApplicationSetting.UpdateNotifyModeKey,
            ApplicationSetting.UpdateMutedThroughVersionKey,
            ApplicationSetting.UpdateMutedMajorKey);
        // The muted major is parsed as an invariant integer: "3" gives 3, while "3.0" or an empty
        // value gives null, as does a version SemVer cannot parse.
        return new UpdateNotifyPreferences(
            ParseMode(values.GetValueOrDefault(ApplicationSetting.UpdateNotifyModeKey)),
            SemVer.TryParse(values.GetValueOrDefault(ApplicationSetting.UpdateMutedThroughVersionKey), out var through) ? through : null,
            int.TryParse(values.GetValueOrDefault(ApplicationSetting.UpdateMutedMajorKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out var major) ? major : null);
    }

    public async Task<UpdateCheckState> GetStateAsync(CancellationToken cancellationToken)
    {
        var values = await ReadAsync(cancellationToken,
            ApplicationSetting.UpdateLatestKnownVersionKey,
            ApplicationSetting.UpdateLatestKnownNotesUrlKey,
            ApplicationSetting.UpdateLatestKnownNotesMarkdownKey,
            ApplicationSetting.UpdateLatestKnownSecurityKey,
            ApplicationSetting.UpdateLatestKnownPublishedAtKey,
            ApplicationSetting.UpdateLastCheckedAtKey,
            ApplicationSetting.UpdateLastCheckOkKey,
            ApplicationSetting.UpdateLastNotifiedVersionKey);
        // Kept raw as well as parsed, so a stored latest version that SemVer rejects still reaches
        // the state as text while the parsed field is null; blank text becomes null.
        var latestRaw = values.GetValueOrDefault(ApplicationSetting.UpdateLatestKnownVersionKey);
        // The security flag counts only when it is exactly "1", and the last-check flag only when
        // it is "true" in any case, matching what RecordCheckAsync writes.
        return new UpdateCheckState(
            SemVer.TryParse(latestRaw, out var latest) ? latest : null,
            string.IsNullOrWhiteSpace(latestRaw) ? null : latestRaw,
            values.GetValueOrDefault(ApplicationSetting.UpdateLatestKnownNotesUrlKey),
            values.GetValueOrDefault(ApplicationSetting.UpdateLatestKnownNotesMarkdownKey),
            values.GetValueOrDefault(ApplicationSetting.UpdateLatestKnownSecurityKey) == "1",
            ParseUtc(values.GetValueOrDefault(ApplicationSetting.UpdateLatestKnownPublishedAtKey)),
            ParseUtc(values.GetValueOrDefault(ApplicationSetting.UpdateLastCheckedAtKey)),
            string.Equals(values.GetValueOrDefault(ApplicationSetting.UpdateLastCheckOkKey), "true", StringComparison.OrdinalIgnoreCase),
            SemVer.TryParse(values.GetValueOrDefault(ApplicationSetting.UpdateLastNotifiedVersionKey), out var notified) ? notified : null);
    }

    /// <summary>
    /// Stored as the enum name ("All", "SecurityOnly", "Off"), which ParseMode lowercases and reads
    /// back.
    /// </summary>
    public Task SetModeAsync(UpdateNotifyMode mode, int userId, CancellationToken cancellationToken) =>
        UpsertAsync(ApplicationSetting.UpdateNotifyModeKey, mode.ToString(), userId, cancellationToken);

    /// <summary>
    /// Both watermarks are set to null rather than deleted, so the rows remain and read back as no
    /// mute.
    /// </summary>
    public async Task ClearWatermarksAsync(int userId, CancellationToken cancellationToken)
    {
        await UpsertAsync(ApplicationSetting.UpdateMutedThroughVersionKey, null, userId, cancellationToken);
        await UpsertAsync(ApplicationSetting.UpdateMutedMajorKey, null, userId, cancellationToken);
    }

    /// <summary>
    /// Trimmed before storing; text SemVer cannot parse is still stored and later reads back as
    /// null.
    /// </summary>
    public Task SetMutedThroughVersionAsync(string version, int userId, CancellationToken cancellationToken) =>
        UpsertAsync(ApplicationSetting.UpdateMutedThroughVersionKey, version.Trim(), userId, cancellationToken);

    public Task SetMutedMajorAsync(int major, int userId, CancellationToken cancellationToken) =>
        UpsertAsync(ApplicationSetting.UpdateMutedMajorKey, major.ToString(CultureInfo.InvariantCulture), userId, cancellationToken);

    /// <summary>
    /// Stores when a check ran and whether it worked; a fetched manifest replaces the cached
    /// latest release.
    /// </summary>
    public async Task RecordCheckAsync(UpdateManifest? manifest, DateTime checkedAtUtc, CancellationToken cancellationToken)
    {
        // The round-trip "O" format is what ParseUtc reads back; a null user id records no editor
        // for these system writes.
        await UpsertAsync(ApplicationSetting.UpdateLastCheckedAtKey, checkedAtUtc.ToString("O", CultureInfo.InvariantCulture), null, cancellationToken);
        await UpsertAsync(ApplicationSetting.UpdateLastCheckOkKey, manifest is null ? "false" : "true", null, cancellationToken);
        // After a failed check the cached release fields keep their earlier values, so the state
        // shows the last successful result next to a false check flag.
        if (manifest is null)
        {
            return;
        }

        await UpsertAsync(ApplicationSetting.UpdateLatestKnownVersionKey, manifest.LatestVersion.Trim(), null, cancellationToken);
        await UpsertAsync(ApplicationSetting.UpdateLatestKnownNotesUrlKey, manifest.NotesUrl, null, cancellationToken);
        await UpsertAsync(ApplicationSetting.UpdateLatestKnownNotesMarkdownKey, manifest.NotesMarkdown, null, cancellationToken);
        await UpsertAsync(ApplicationSetting.UpdateLatestKnownSecurityKey, manifest.Security ? "1" : "0", null, cancellationToken);
        // The publish time is stored in UTC; a manifest without one stores null and clears the old
        // value.
        await UpsertAsync(ApplicationSetting.UpdateLatestKnownPublishedAtKey,
            manifest.PublishedAt?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture), null, cancellationToken);
    }

    /// <summary>
    /// Unlike the muted version, this value is stored untrimmed.
    /// </summary>
    public Task SetLastNotifiedVersionAsync(string version, CancellationToken cancellationToken) =>
        UpsertAsync(ApplicationSetting.UpdateLastNotifiedVersionKey, version, null, cancellationToken);

    /// <summary>
    /// The only method here that writes to the database; it returns the number of rows EF Core
    /// saved.
    /// </summary>
    public Task<int> SaveChangesAsync(CancellationToken cancellationToken) => _appContext.SaveChangesAsync(cancellationToken);

    /// <summary>"desired", the older default, reads as All; an unset or unknown value too.</summary>
    private static UpdateNotifyMode ParseMode(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "off" => UpdateNotifyMode.Off,
        "securityonly" => UpdateNotifyMode.SecurityOnly,
        _ => UpdateNotifyMode.All
    };

    /// <summary>
    /// AssumeUniversal reads a value without an offset as UTC, and AdjustToUniversal converts one
    /// with an offset; null or unparseable text gives null.
    /// </summary>
    private static DateTime? ParseUtc(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// The key list becomes a SQL IN filter; ToDictionaryAsync throws if two rows share a key, so
    /// each key needs at most one row.
    /// </summary>
    private async Task<Dictionary<string, string?>> ReadAsync(CancellationToken cancellationToken, params string[] keys) =>
        await _appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => keys.Contains(setting.Key))
            .ToDictionaryAsync(setting => setting.Key, setting => setting.Value, StringComparer.Ordinal, cancellationToken);

    private async Task UpsertAsync(string key, string? value, int? userId, CancellationToken cancellationToken)
    {
        // A row staged earlier in this unit of work is not in the database yet, so the tracker is
        // asked first.
        var row = _appContext.ApplicationSettings.Local.FirstOrDefault(setting => setting.Key == key)
            ?? await _appContext.ApplicationSettings.FirstOrDefaultAsync(setting => setting.Key == key, cancellationToken);
        // Neither the tracker nor the database has the key yet.
        if (row is null)
        {
            row = new ApplicationSetting { Key = key, CreatedAt = DateTime.UtcNow };
            // Adding makes the row visible through Local, so a later upsert of the same key in
            // this unit of work updates it instead of adding a duplicate.
            _appContext.ApplicationSettings.Add(row);
        }

        // A null value keeps the row and only empties it.
        row.Value = value;
        row.UpdatedByUserId = userId;
        row.UpdatedAt = DateTime.UtcNow;
    }
}
