/*
 * Tracks first-run setup state as keyed rows in ApplicationSettings: whether the wizard has been
 * seen or completed, and whether both base URLs are filled in. The mark methods store UTC
 * timestamps in round-trip "O" format through UpsertAsync, which only stages changes, so each
 * caller saves afterwards.
 */
using System.Globalization;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public class SetupWizardService
{
    private readonly AppDbContext _appContext;

    public SetupWizardService(AppDbContext appContext)
    {
        _appContext = appContext;
    }

    public async Task<bool> IsAppReadyAsync(CancellationToken cancellationToken = default)
    {
        var configured = await _appContext.ApplicationSettings
            .AsNoTracking()
            .CountAsync(setting =>
                (setting.Key == "app_base_url" || setting.Key == "kavita_base_url") &&
                setting.Value != null && setting.Value != "", cancellationToken);
        // Both keys must carry a value; only null and empty string are excluded, so a
        // whitespace-only value still counts as set.
        return configured >= 2;
    }

    public async Task<bool> ShouldAutoShowAsync(CancellationToken cancellationToken = default)
    {
        var seenAt = await _appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == "setup_wizard_seen_at")
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);
        // A missing row and a blank value both mean the wizard should open on its own.
        return string.IsNullOrWhiteSpace(seenAt);
    }

    public async Task MarkSeenAsync(int userId, CancellationToken cancellationToken = default)
    {
        // The row merely existing is enough to return early, even if its value is blank, so the
        // first recorded time is kept.
        var alreadySeen = await _appContext.ApplicationSettings
            .AsNoTracking()
            .AnyAsync(setting => setting.Key == "setup_wizard_seen_at", cancellationToken);
        if (alreadySeen)
            return;

        await UpsertAsync("setup_wizard_seen_at", userId, cancellationToken);
        await _appContext.SaveChangesAsync(cancellationToken);
    }

    public async Task MarkCompletedAsync(int userId, CancellationToken cancellationToken = default)
    {
        // Unlike MarkSeenAsync, this overwrites the seen time on every call; both rows are staged
        // first and then written by a single save.
        await UpsertAsync("setup_wizard_seen_at", userId, cancellationToken);
        await UpsertAsync("setup_wizard_completed_at", userId, cancellationToken);
        await _appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Queries with tracking, so edits to an existing row are picked up by the caller's
    /// SaveChangesAsync; the Value string and the CreatedAt and UpdatedAt fields each read the
    /// clock separately.
    /// </summary>
    private async Task UpsertAsync(string key, int userId, CancellationToken cancellationToken)
    {
        var nowIso = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        var existing = await _appContext.ApplicationSettings
            .FirstOrDefaultAsync(setting => setting.Key == key, cancellationToken);
        if (existing == null)
        {
            _appContext.ApplicationSettings.Add(new ApplicationSetting
            {
                Key = key,
                Value = nowIso,
                UpdatedByUserId = userId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            });
            return;
        }

        existing.Value = nowIso;
        existing.UpdatedByUserId = userId;
        existing.UpdatedAt = DateTime.UtcNow;
    }
}
