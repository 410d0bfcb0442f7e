using KavitaDiscordWeb.Data;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Changelog;

/// <summary>
/// Read surface for the user-facing What's new dialog: the releases a
/// user has not yet caught up to, computed on the fly from their
/// <see cref="Models.UserProfile.ChangelogSeenVersion"/> watermark. No
/// per-release delivery rows; the candidate set is the handful of shipped
/// releases, so a query-time set difference is exact and cheap.
/// </summary>
public sealed class UserChangelogService
{
    private readonly AppDbContext _appContext;
    private readonly ChangelogService _changelog;
    private readonly AppVersionService _appVersion;

    /// <summary>
    /// Registered per request alongside the DbContext it receives; the shared state is the static
    /// lock below.
    /// </summary>
    public UserChangelogService(
        AppDbContext appContext,
        ChangelogService changelog,
        AppVersionService appVersion)
    {
        _appContext = appContext;
        _changelog = changelog;
        _appVersion = appVersion;
    }

    /// <summary>
    /// The dialog's candidate set: unseen shipped releases for a user with a
    /// watermark, or the current release when the user has seen walkthroughs
    /// but has no changelog watermark yet. Empty on dev builds or when there
    /// is nothing to offer.
    /// </summary>
    public async Task<IReadOnlyList<ChangelogRelease>> GetPendingAsync(
        int userId,
        ChangelogAudience audience,
        CancellationToken cancellationToken = default)
    {
        // Dev builds have no shipped version to compare, so no release is offered and none is
        // recorded.
        if (_appVersion.IsDevBuild)
        {
            return Array.Empty<ChangelogRelease>();
        }

        var row = await _appContext.UserProfiles
            .AsNoTracking()
            .Where(p => p.UserId == userId)
            .Select(p => new { p.ChangelogSeenVersion, p.WalkthroughSeenKeys })
            .FirstOrDefaultAsync(cancellationToken);

        // A stored watermark wins over the walkthrough check; only an empty or null watermark
        // falls through.
        if (!string.IsNullOrEmpty(row?.ChangelogSeenVersion))
        {
            return _changelog.UnseenFor(row.ChangelogSeenVersion, audience);
        }

        // A null row, meaning no profile for this user, lands here too and yields nothing.
        if (string.IsNullOrWhiteSpace(row?.WalkthroughSeenKeys))
        {
            // Unmapped user, or no watermark and no walkthrough seen: nothing to offer.
            return Array.Empty<ChangelogRelease>();
        }

        // No watermark yet but walkthroughs were seen: offer the current
        // release when it has content for this audience.
        var current = _changelog.CurrentRelease;
        // Returns at most one release, and only when it has content for the audience.
        return current is not null && current.HasContentFor(audience)
            ? new[] { current }
            : Array.Empty<ChangelogRelease>();
    }

    // Process-wide: serialises watermark writes.
    private static readonly SemaphoreSlim WatermarkLock = new(1, 1);

    /// <summary>
    /// Sets the user's watermark to the running version: everything released
    /// so far is acknowledged, only future releases surface. Creates the
    /// profile row when missing. No-op on dev builds. At most one write per
    /// version per user.
    /// </summary>
    public Task MarkCaughtUpAsync(int userId, CancellationToken cancellationToken = default)
        => SetWatermarkAsync(userId, _appVersion.Version, cancellationToken);

    /// <summary>
    /// Ordinal comparison below: a version differing only in case counts as new and is rewritten.
    /// </summary>
    private async Task SetWatermarkAsync(int userId, string version, CancellationToken cancellationToken)
    {
        if (_appVersion.IsDevBuild || string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        // The lock is static, so writes for every user in this process queue behind one another.
        await WatermarkLock.WaitAsync(cancellationToken);
        try
        {
            // No AsNoTracking: this entity is written, so the tracker wants it.
            var profile = await _appContext.UserProfiles
                .FirstOrDefaultAsync(p => p.UserId == userId, cancellationToken);

            // A missing profile is created with only the watermark set, so GetPendingAsync then
            // takes the watermark branch.
            if (profile is null)
            {
                profile = new Models.UserProfile
                {
                    UserId = userId,
                    CreatedAt = DateTime.UtcNow
                };
                _appContext.UserProfiles.Add(profile);
            }
            else if (string.Equals(profile.ChangelogSeenVersion, version, StringComparison.Ordinal))
            {
                // Same version already stored: skip the save so repeated calls cause no write.
                return;
            }

            profile.ChangelogSeenVersion = version;
            profile.UpdatedAt = DateTime.UtcNow;
            // Saves inside the lock, so the read, compare and write happen as one step in this
            // process.
            await _appContext.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            // Released in finally, so a cancelled or failed save cannot leave the lock held.
            WatermarkLock.Release();
        }
    }
}
