using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Per-user store of the Discord user ID an admin links to a Kavita account, used by the
/// self-service bot to address that person with a mention. One Discord account can only be linked to
/// one Kavita user at a time — a shared Discord account would otherwise mean nobody can be singled out.
/// </summary>
public class DiscordUserLinkService(AppDbContext appContext)
{
   /// <summary>
   /// Returns the Discord user ID to ping for a Kavita user, or null when none is linked.
   /// </summary>
   public async Task<string?> GetDiscordUserIdAsync(int userId, CancellationToken cancellationToken = default)
   {
      // Yields null both when no profile row exists and when the row has no linked ID.
      return await appContext.UserProfiles
         .AsNoTracking()
         .Where(profile => profile.UserId == userId)
         .Select(profile => profile.DiscordUserId)
         .FirstOrDefaultAsync(cancellationToken);
   }

   /// <summary>
   /// Returns the linked Discord user IDs for the given Kavita users in a single query, omitting
   /// anyone without one. Used to resolve every requester in one pass rather than once per event,
   /// so notifying a finished batch costs the same regardless of how many downloads it contained.
   /// </summary>
   public async Task<Dictionary<int, string>> GetDiscordUserIdsAsync(
      IReadOnlyCollection<int> userIds, CancellationToken cancellationToken = default)
   {
      if (userIds.Count == 0)
      {
         return [];
      }

      // Null IDs are filtered in the query, so the non-null assertion on the value holds; UserId
      // is assumed unique per profile, or the dictionary build throws on a duplicate key.
      return await appContext.UserProfiles
         .AsNoTracking()
         .Where(profile => userIds.Contains(profile.UserId) && profile.DiscordUserId != null)
         .ToDictionaryAsync(profile => profile.UserId, profile => profile.DiscordUserId!, cancellationToken);
   }

   /// <summary>
   /// Links (or unlinks, when the value is empty) a Discord user ID to a Kavita user.
   /// Rejects an ID already claimed by a different Kavita user.
   /// </summary>
   public async Task<SaveResult> SetDiscordUserIdAsync(int userId, string? rawDiscordUserId, CancellationToken cancellationToken = default)
   {
      if (!DiscordUserId.TryNormalize(rawDiscordUserId, out string? normalizedId, out string? error))
      {
         return SaveResult.Fail(error!);
      }

      // Only a non-empty ID can collide; clearing a link skips the ownership check.
      if (normalizedId != null)
      {
         // The check excludes the user's own row, so re-saving the same ID for the same user is
         // not treated as taken. The check and the save are separate steps, so two concurrent
         // saves of the same ID can both pass it.
         bool taken = await appContext.UserProfiles
            .AsNoTracking()
            .AnyAsync(profile => profile.DiscordUserId == normalizedId && profile.UserId != userId, cancellationToken);
         if (taken)
         {
            return SaveResult.Fail("That Discord ID is already linked to another user on this server.");
         }
      }

      UserProfile? profile = await appContext.UserProfiles
         .FirstOrDefaultAsync(existingProfile => existingProfile.UserId == userId, cancellationToken);

      if (profile == null)
      {
         // No need to create an empty row just to record the absence of a link.
         if (normalizedId == null)
         {
            return SaveResult.Ok(null);
         }

         profile = new UserProfile
         {
            UserId = userId,
            DiscordUserId = normalizedId,
            CreatedAt = DateTime.UtcNow
         };

         appContext.UserProfiles.Add(profile);
      }
      else if (profile.DiscordUserId != normalizedId)
      {
         profile.DiscordUserId = normalizedId;
         profile.UpdatedAt = DateTime.UtcNow;
      }

      // Runs even when nothing changed; with no tracked changes it writes nothing.
      await appContext.SaveChangesAsync(cancellationToken);
      return SaveResult.Ok(normalizedId);
   }

   public sealed record SaveResult(bool Succeeded, string? NormalizedId, string? Error)
   {
      public static SaveResult Ok(string? normalizedId) => new(true, normalizedId, null);

      /// <summary>
      /// A failed result never carries an ID, so callers read NormalizedId only when Succeeded is
      /// true.
      /// </summary>
      public static SaveResult Fail(string error) => new(false, null, error);
   }
}
