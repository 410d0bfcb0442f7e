using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Reads and updates the per-user login gate. A user without a row in the table is enabled by default, so adding
/// this feature never locks anyone out; only an explicit administrative Disable flips the gate off. Both the password
/// sign-in and the OIDC sign-in path consult <see cref="IsLoginEnabledAsync"/> before establishing a session.
/// </summary>
public class UserLoginAccessService
{
    private readonly AppDbContext _appContext;

    public UserLoginAccessService(AppDbContext appContext)
    {
        _appContext = appContext;
    }

    /// <summary>Whether the user may sign in. Defaults to true when no row exists, so the table is opt-in by exception.</summary>
    public async Task<bool> IsLoginEnabledAsync(int userId, CancellationToken cancellationToken = default)
    {
        // Projecting to bool? lets a missing row come back as null rather than false.
        var isEnabled = await _appContext.UserLoginAccesses
            .AsNoTracking()
            .Where(access => access.UserId == userId)
            .Select(access => (bool?)access.IsLoginEnabled)
            .FirstOrDefaultAsync(cancellationToken);

        // No row means login is enabled. Only a stored false blocks sign-in.
        return isEnabled ?? true;
    }

    /// <summary>
    /// Writes the gate for a user, creating the row on the first explicit decision. Callers validate that the target
    /// user exists in Kavita before calling, so an unrelated id can't orphan a row here.
    /// </summary>
    public async Task SetLoginEnabledAsync(int userId, bool isEnabled, int updatedByUserId, CancellationToken cancellationToken = default)
    {
        // This query is tracked, unlike the read above, so the field changes in the else branch
        // are saved.
        var existingAccess = await _appContext.UserLoginAccesses
            .FirstOrDefaultAsync(access => access.UserId == userId, cancellationToken);

        var now = DateTime.UtcNow;
        if (existingAccess is null)
        {
            // The first write stamps CreatedAt and UpdatedAt with the same instant.
            existingAccess = new UserLoginAccess
            {
                UserId = userId,
                IsLoginEnabled = isEnabled,
                UpdatedByUserId = updatedByUserId,
                CreatedAt = now,
                UpdatedAt = now
            };
            _appContext.UserLoginAccesses.Add(existingAccess);
        }
        else
        {
            existingAccess.IsLoginEnabled = isEnabled;
            existingAccess.UpdatedByUserId = updatedByUserId;
            existingAccess.UpdatedAt = now;
        }

        // One save covers either the insert or the update.
        await _appContext.SaveChangesAsync(cancellationToken);
    }
}
