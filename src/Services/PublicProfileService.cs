/*
 * Tidies public profile names and derives URL slugs from them that are unique among user profiles.
 * GenerateUniqueSlugAsync builds an ASCII slug base with CreateSlugBase, then queries once per
 * candidate, appending -2, -3 and so on until no other profile holds it. Passing excludedUserId
 * lets a user keep their own current slug.
 */
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;
using System.Globalization;
using System.Text;

namespace KavitaDiscordWeb.Services
{
    public class PublicProfileService
    {
        private readonly AppDbContext _appContext;

        public PublicProfileService(AppDbContext appContext)
        {
            _appContext = appContext;
        }

        public string? NormalizePublicProfileName(string? rawName)
        {
            if (string.IsNullOrWhiteSpace(rawName))
            {
                return null;
            }

            // Only the space character splits, so runs of spaces collapse ("  Ann   Lee " becomes
            // "Ann Lee") while tabs stay as they are.
            return string.Join(' ', rawName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        public async Task<string> GenerateUniqueSlugAsync(string preferredName, int? excludedUserId = null, CancellationToken cancellationToken = default)
        {
            var slugBase = CreateSlugBase(preferredName);
            var candidate = slugBase;
            var suffix = 2;

            while (await _appContext.UserProfiles
                       .AsNoTracking()
                       .AnyAsync(profile => profile.PublicProfileSlug == candidate
                                            && (!excludedUserId.HasValue || profile.UserId != excludedUserId.Value), cancellationToken))
            {
                // Example: if "ann-lee" is taken, the next tries are "ann-lee-2", then
                // "ann-lee-3".
                candidate = $"{slugBase}-{suffix}";
                suffix++;
            }

            return candidate;
        }

        private static string CreateSlugBase(string preferredName)
        {
            // FormD splits accented letters into a base letter plus combining marks, which the
            // loop then drops, so "José" becomes "jose".
            var normalized = preferredName.Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder();
            var previousWasDash = false;

            foreach (var character in normalized)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(character);
                if (category == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                if (char.IsAsciiLetterOrDigit(character))
                {
                    builder.Append(char.ToLowerInvariant(character));
                    previousWasDash = false;
                    continue;
                }

                // Whitespace, '-', '.' and '_' turn into one dash, never a leading one; any other
                // character is dropped, so "Ann  O.Lee!" becomes "ann-o-lee".
                if ((char.IsWhiteSpace(character) || character == '-' || character == '.' || character == '_')
                    && !previousWasDash
                    && builder.Length > 0)
                {
                    builder.Append('-');
                    previousWasDash = true;
                }
            }

            // Trim removes a trailing dash, and a name with no ASCII letters or digits falls back
            // to "user".
            var slug = builder.ToString().Trim('-');
            return string.IsNullOrWhiteSpace(slug) ? "user" : slug;
        }
    }
}
