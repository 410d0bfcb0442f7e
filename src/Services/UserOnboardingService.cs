using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Tracks which walkthrough segments each user has already seen.
/// Keys are stored as a comma-separated string on the user's <see cref="UserProfile"/> row --
/// it grows by a key every few sign-ins at most, so per-user queries stay tiny.
/// </summary>
public class UserOnboardingService
{
    // SQLite allows a single writer; two concurrent unseen-check/mark calls sharing this scoped
    // service's DbContext trip "EF Core does not support multiple parallel operations."
    private static readonly SemaphoreSlim MarkSeenLock = new(1, 1);

    private readonly AppDbContext _appContext;

    public UserOnboardingService(AppDbContext appContext)
    {
        _appContext = appContext;
    }

    /// <summary>Walkthrough keys this user has not seen yet, in the catalog's order.</summary>
    public async Task<IReadOnlyList<string>> GetPendingKeysAsync(int userId, CancellationToken cancellationToken = default)
    {
        // A user with no profile yields null, so every catalog key is pending.
        var rawKeys = await _appContext.UserProfiles
            .AsNoTracking()
            .Where(profile => profile.UserId == userId)
            .Select(profile => profile.WalkthroughSeenKeys)
            .FirstOrDefaultAsync(cancellationToken);

        var seen = ParseKeys(rawKeys);
        // Results follow catalog order. Stored keys no longer in the catalog are ignored here.
        return WalkthroughCatalog.AllKeys.Where(key => !seen.Contains(key)).ToArray();
    }

    /// <summary>
    /// Records the given keys as seen, ignoring any key that is not in the catalog.
    /// </summary>
    public async Task MarkSeenAsync(int userId, IEnumerable<string> keys, CancellationToken cancellationToken = default)
    {
        // Unknown and duplicate keys are dropped before taking the lock. If nothing valid remains,
        // no profile row is created.
        var incoming = keys.Where(key => WalkthroughCatalog.AllKeys.Contains(key)).ToHashSet(StringComparer.Ordinal);
        if (incoming.Count == 0)
        {
            return;
        }

        // The semaphore is static, so it serializes marks for every user across all instances in
        // the process. It is released in finally, even when the save throws.
        await MarkSeenLock.WaitAsync(cancellationToken);
        try
        {
            var profile = await _appContext.UserProfiles
                .FirstOrDefaultAsync(p => p.UserId == userId, cancellationToken);
            if (profile is null)
            {
                // A new profile keeps Id 0 until saved, which the check below relies on.
                profile = new UserProfile { UserId = userId, CreatedAt = DateTime.UtcNow };
                _appContext.UserProfiles.Add(profile);
            }

            var existing = ParseKeys(profile.WalkthroughSeenKeys);
            var before = existing.Count;
            existing.UnionWith(incoming);

            // Nothing new to store for an already-saved profile.
            if (existing.Count == before && profile.Id != 0)
            {
                return;
            }

            var ordered = WalkthroughCatalog.AllKeys.Where(existing.Contains);
            // Keys that were stored but are no longer in the catalog still survive a round trip.
            var unknown = existing.Where(key => !WalkthroughCatalog.AllKeys.Contains(key));
            // Example: stored "discover,old-key" plus incoming "welcome" becomes
            // "welcome,discover,old-key".
            profile.WalkthroughSeenKeys = string.Join(",", ordered.Concat(unknown));
            profile.UpdatedAt = DateTime.UtcNow;

            await _appContext.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            MarkSeenLock.Release();
        }
    }

    private static HashSet<string> ParseKeys(string? csv)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(csv))
        {
            return keys;
        }

        // Trimming lets " welcome" match, and empty entries from ",," are skipped.
        foreach (var key in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            keys.Add(key);
        }

        return keys;
    }
}
