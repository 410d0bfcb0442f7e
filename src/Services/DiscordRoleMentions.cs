using System.Diagnostics.CodeAnalysis;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Handles the comma-separated list of Discord role IDs an admin can ping on self-service requests.
/// The input is deliberately forgiving — role IDs, spaces, commas, or full <c>&lt;@&amp;id&gt;</c> mention
/// tokens all work — while the stored and POSTed shape stays a plain ID list Discord can resolve.
/// </summary>
public static class DiscordRoleMentions
{
   public const int MaxRoles = 10;

   private static readonly char[] Separators = [',', ';', ' ', '\t', '\r', '\n'];

   /// <summary>
   /// Normalises a user-supplied list down to distinct role IDs joined with commas.
   /// An empty or whitespace-only input clears the setting, which is a valid way to turn role pings off.
   /// </summary>
   public static bool TryNormalizeList(string? rawValue, out string? normalizedRoleIds, [NotNullWhen(false)] out string? error)
   {
      normalizedRoleIds = null;
      error = null;

      if (string.IsNullOrWhiteSpace(rawValue))
      {
         return true;
      }

      List<string> roleIds = [];
      foreach (string candidate in rawValue.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
      {
         string roleId = candidate.Trim();
         if (roleId.StartsWith("<@&", StringComparison.Ordinal) && roleId.EndsWith('>'))
         {
            // Strips the three-character "<@&" prefix and the closing ">", so "<@&123...>" becomes
            // the bare ID before validation.
            roleId = roleId[3..^1];
         }

         if (!DiscordUserId.IsSnowflake(roleId))
         {
            // Quotes the original token, not the stripped ID, so the admin sees exactly what they
            // pasted.
            error = $"\"{candidate}\" isn't a Discord role ID. Turn on Developer Mode in Discord, then right-click a role and choose \"Copy Role ID\" — separate multiple roles with commas.";
            return false;
         }

         // Duplicates are dropped before the count check, so pasting the same role twice does not
         // count against the limit; first-seen order is kept.
         if (!roleIds.Contains(roleId, StringComparer.Ordinal))
         {
            roleIds.Add(roleId);
         }
      }

      // Input made only of separators, such as ", ,", also clears the setting rather than failing.
      if (roleIds.Count == 0)
      {
         return true;
      }

      // The limit applies to distinct IDs after cleanup; eleven distinct IDs are rejected outright
      // rather than truncated.
      if (roleIds.Count > MaxRoles)
      {
         error = $"That's {roleIds.Count} roles — please ping at most {MaxRoles}.";
         return false;
      }

      normalizedRoleIds = string.Join(',', roleIds);
      return true;
   }

   /// <summary>
   /// Splits a stored comma-separated value back into clean role IDs.
   /// Tolerant on read so a hand-edited or partially-populated row never breaks the outgoing message.
   /// </summary>
   public static IReadOnlyList<string> Parse(string? storedRoleIds)
   {
      if (string.IsNullOrWhiteSpace(storedRoleIds))
      {
         return [];
      }

      // Unlike the write path, invalid entries are silently skipped and anything beyond the limit
      // is cut off, so a bad stored row yields fewer pings instead of an error.
      return storedRoleIds
         .Split(Separators, StringSplitOptions.RemoveEmptyEntries)
         .Where(DiscordUserId.IsSnowflake)
         .Distinct(StringComparer.Ordinal)
         .Take(MaxRoles)
         .ToList();
   }

   /// <summary>
   /// Builds the value for a Discord message's <c>content</c>. The ping has to live there — mention
   /// tokens inside an embed description are rendered but do not notify, and <c>allowed_mentions</c>
   /// is what authorises the notification. Null means "no mention", which Discord treats as suppressed.
   /// </summary>
   public static string? ToMentions(IReadOnlyCollection<string> roleIds)
      => roleIds.Count == 0 ? null : string.Join(' ', roleIds.Select(roleId => $"<@&{roleId}>"));
}
