using System.Diagnostics.CodeAnalysis;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Handles the Discord numeric user ID (a "snowflake") an admin links to a Kavita account, which the
/// self-service bot uses to address them with a mention.
/// </summary>
public static class DiscordUserId
{
   public const int MinLength = 17;
   public const int MaxLength = 20;

   /// <summary>
   /// Normalises a user-supplied value down to its bare numeric form. Empty input clears the link,
   /// and a Discord mention token (<c>&lt;@123&gt;</c> or the legacy <c>&lt;@!123&gt;</c>) is accepted
   /// since copying "Mention" instead of "Copy User ID" is an easy mistake.
   /// </summary>
   public static bool TryNormalize(string? rawValue, out string? normalizedId, [NotNullWhen(false)] out string? error)
   {
      normalizedId = null;
      error = null;

      if (string.IsNullOrWhiteSpace(rawValue))
      {
         return true;
      }

      string trimmed = rawValue.Trim();
      if (trimmed.StartsWith("<@", StringComparison.Ordinal) && trimmed.EndsWith('>'))
      {
         // Handles both "<@123>" and "<@!123>": the slice removes "<@" and ">", then a leading "!"
         // is dropped.
         trimmed = trimmed[2..^1].TrimStart('!');
      }

      // Checked before the snowflake rule so a pasted username gets the more specific message.
      if (!trimmed.All(char.IsAsciiDigit))
      {
         error = "A Discord ID is only digits. Turn on Developer Mode in Discord, then right-click the user and choose \"Copy User ID\" — don't use the username.";
         return false;
      }

      // Here the value is all digits, so this fails only on length outside 17-20 or a leading
      // zero.
      if (!IsSnowflake(trimmed))
      {
         error = $"That doesn't look like a Discord ID. Real IDs are {MinLength}-{MaxLength} digits and never start with a zero.";
         return false;
      }

      normalizedId = trimmed;
      return true;
   }

   /// <summary>
   /// Discord's length and leading-digit constraints — the rule <c>AllowedMentions.Parse</c> requires
   /// for <c>users</c> entries. All-digit and long enough is NOT sufficient; an admin can paste a
   /// 17-20 digit number that isn't actually a Discord ID, and Discord then fails the whole request.
   /// </summary>
   internal static bool IsSnowflake(string candidate)
      => candidate.Length is >= MinLength and <= MaxLength
         && candidate[0] != '0'
         && candidate.All(char.IsAsciiDigit);

   /// <summary>Renders a Discord user mention token, or null when no ID is linked.</summary>
   public static string? ToMention(string? discordUserId)
      => string.IsNullOrWhiteSpace(discordUserId) ? null : $"<@{discordUserId}>";
}
