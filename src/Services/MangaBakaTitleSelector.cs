/*
 * Turns a title payload into one display title, an optional native title, an optional romanized
 * title and a list of remaining alternates. Parse reads a JSON array whose items are plain strings
 * or objects with a name, title or label plus optional language, is_primary and traits. When the
 * payload is not a JSON array or is malformed, the whole text becomes the single title.
 * SelectTitles picks the display title first, then the native title excluding it, then the
 * romanized title excluding both, and the rest become alternates. Language tags from entries and
 * from preferences pass through the same NormalizeLanguageTag, so their ranks compare like with
 * like.
 */
using System.Text.Json;

namespace KavitaDiscordWeb.Services;

public static class MangaBakaTitleSelector
{
    /// <summary>
    /// One title candidate: Language is already normalized, and Traits holds deduplicated,
    /// whitespace-normalized strings.
    /// </summary>
    public sealed record SeriesTitleEntry(
        string Title,
        string? Language,
        bool IsPrimary,
        IReadOnlyList<string> Traits);

    public sealed record ParsedSeriesTitles(
        string Title,
        string? NativeTitle,
        string? RomanizedTitle,
        IReadOnlyList<string> AlternateTitles)
    {
        /// <summary>
        /// Title is an empty string rather than null, so callers can read it without a null check.
        /// </summary>
        public static readonly ParsedSeriesTitles Empty = new(string.Empty, null, null, Array.Empty<string>());
    }

    public sealed record SeriesTitles(
        IReadOnlyList<SeriesTitleEntry> Entries,
        string Title,
        string? NativeTitle,
        string? RomanizedTitle,
        IReadOnlyList<string> AlternateTitles)
    {
        /// <summary>
        /// Returned for blank input and for arrays that yield no usable entries.
        /// </summary>
        public static readonly SeriesTitles Empty = new(Array.Empty<SeriesTitleEntry>(), string.Empty, null, null, Array.Empty<string>());
    }
    public static SeriesTitles Parse(string? rawJson, IReadOnlyList<string> preferredLanguages)
    {
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return SeriesTitles.Empty;
        }

        var entries = new List<SeriesTitleEntry>();
        try
        {
            using var document = JsonDocument.Parse(rawJson);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                // A valid non-array root such as an object or a bare string keeps its
                // whitespace-normalized raw JSON text as the title, with no entries.
                return FromUnstructuredJson(rawJson);
            }

            foreach (var element in document.RootElement.EnumerateArray())
            {
                if (TryParseSeriesTitleEntry(element, out var entry))
                {
                    entries.Add(entry);
                }
            }
        }
        catch (JsonException)
        {
            return FromUnstructuredJson(rawJson);
        }

        // An array with no usable items, such as "[]" or an array of numbers, yields Empty rather
        // than the raw-text fallback.
        if (entries.Count == 0)
        {
            return SeriesTitles.Empty;
        }

        var parsedTitles = SelectTitles(entries, preferredLanguages);
        return new SeriesTitles(
            entries,
            parsedTitles.Title,
            parsedTitles.NativeTitle,
            parsedTitles.RomanizedTitle,
            parsedTitles.AlternateTitles);
    }

    public static ParsedSeriesTitles SelectTitles(
        IReadOnlyList<SeriesTitleEntry> entries,
        IReadOnlyList<string> preferredLanguages)
    {
        if (entries.Count == 0)
        {
            return ParsedSeriesTitles.Empty;
        }

        // The order matters: native selection excludes the display title, and romanized selection
        // excludes both earlier picks, so one title never fills two slots.
        var displayTitle = SelectPreferredDisplayTitle(entries, preferredLanguages);
        var nativeTitle = SelectPreferredNativeTitle(entries, displayTitle);
        var romanizedTitle = SelectPreferredRomanizedTitle(entries, displayTitle, nativeTitle);
        // A null native or romanized title never equals a real title, so it excludes nothing;
        // duplicates differing only in case collapse to the first spelling.
        var alternateTitles = entries
            .Select(entry => entry.Title)
            .Where(title => !string.Equals(title, displayTitle, StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(title, nativeTitle, StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(title, romanizedTitle, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new ParsedSeriesTitles(displayTitle, nativeTitle, romanizedTitle, alternateTitles);
    }
    /// <summary>
    /// The order of the returned tags is significant, because GetLanguagePreferenceRank gives
    /// earlier tags higher weight. For example, "English, jpn; en" yields ["en", "ja"].
    /// </summary>
    public static IReadOnlyList<string> ParsePreferredTitleLanguages(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return Array.Empty<string>();
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var parsed = new List<string>();
        foreach (var part in rawValue.Split(new[] { ',', ';', '\n', '\r', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var normalized = NormalizeLanguageTag(part);
            if (!string.IsNullOrWhiteSpace(normalized) && seen.Add(normalized))
            {
                parsed.Add(normalized);
            }
        }

        return parsed;
    }

    /// <summary>
    /// Returns 0 when the language is missing or unlisted; otherwise it returns an even weight for
    /// an exact match and one less for a subtag match.
    /// </summary>
    public static int GetLanguagePreferenceRank(string? language, IReadOnlyList<string> preferredLanguages)
    {
        var normalized = NormalizeLanguageTag(language);
        if (string.IsNullOrWhiteSpace(normalized) || preferredLanguages.Count == 0)
        {
            return 0;
        }

        for (var index = 0; index < preferredLanguages.Count; index++)
        {
            var preferred = NormalizeLanguageTag(preferredLanguages[index]);
            if (string.IsNullOrWhiteSpace(preferred))
            {
                continue;
            }

            var exactMatch = string.Equals(normalized, preferred, StringComparison.OrdinalIgnoreCase);
            // A subtag match only applies when the preference has no hyphen, so "ja" matches
            // "ja-Latn" but "ja-Latn" does not match "ja".
            var prefixMatch = !preferred.Contains('-') &&
                              normalized.Length > preferred.Length &&
                              normalized.StartsWith(preferred, StringComparison.OrdinalIgnoreCase) &&
                              normalized[preferred.Length] == '-';
            if (!exactMatch && !prefixMatch)
            {
                continue;
            }

            // With preferences ["en", "ja"]: "en" gets (2-0)*2 = 4, "en-gb" gets 3, "ja" gets 2,
            // "ja-Latn" gets 1, so any exact match outranks subtag matches of later preferences.
            var baseWeight = (preferredLanguages.Count - index) * 2;
            return exactMatch ? baseWeight : baseWeight - 1;
        }

        return 0;
    }

    private static SeriesTitles FromUnstructuredJson(string rawJson)
    {
        var normalized = NormalizeText(rawJson);
        return string.IsNullOrWhiteSpace(normalized)
            ? SeriesTitles.Empty
            : new SeriesTitles(Array.Empty<SeriesTitleEntry>(), normalized, null, null, Array.Empty<string>());
    }
    /// <summary>
    /// Returns false for items that have no usable title, so Parse skips them instead of failing.
    /// </summary>
    private static bool TryParseSeriesTitleEntry(JsonElement element, out SeriesTitleEntry? entry)
    {
        entry = null;

        if (element.ValueKind == JsonValueKind.String)
        {
            var titleOnly = NormalizeText(element.GetString());
            if (string.IsNullOrWhiteSpace(titleOnly))
            {
                return false;
            }

            // Bare strings have no language, primary flag or traits, so they score only on their
            // script.
            entry = new SeriesTitleEntry(titleOnly, null, false, Array.Empty<string>());
            return true;
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var title = NormalizeText(ExtractObjectDisplayValue(element));
        if (string.IsNullOrWhiteSpace(title))
        {
            return false;
        }

        var language = element.TryGetProperty("language", out var languageElement) &&
                       languageElement.ValueKind == JsonValueKind.String
            ? NormalizeLanguageTag(languageElement.GetString())
            : null;

        // Only a real JSON boolean counts; a string such as "true" leaves the entry non-primary.
        var isPrimary = element.TryGetProperty("is_primary", out var primaryElement) &&
                        primaryElement.ValueKind is JsonValueKind.True or JsonValueKind.False &&
                        primaryElement.GetBoolean();

        var traits = element.TryGetProperty("traits", out var traitsElement)
            ? ParseJsonStringList(traitsElement.GetRawText())
            : Array.Empty<string>();

        entry = new SeriesTitleEntry(title, language, isPrimary, traits);
        return true;
    }

    /// <summary>
    /// Accepts underscores and names or three-letter codes, and maps common ones to short tags. For
    /// example, "jpn_latin" becomes "jpn-latin" and then "ja-Latn".
    /// </summary>
    private static string? NormalizeLanguageTag(string? value)
    {
        var normalized = NormalizeText(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        var tag = normalized.Replace('_', '-').ToLowerInvariant();
        return tag switch
        {
            "eng" or "english" => "en",
            "jp" or "jpn" or "japanese" => "ja",
            "ja-latn" or "jp-latin" or "jpn-latin" or "japanese-latin" => "ja-Latn",
            "kor" or "korean" => "ko",
            "ko-latn" or "kr-latin" or "kor-latin" or "korean-latin" => "ko-Latn",
            _ when tag.EndsWith("-latin", StringComparison.Ordinal) => tag[..^"-latin".Length] + "-Latn",
            _ => tag
        };
    }

    /// <summary>
    /// The language preference rank decides first, so a preferred-language title beats a primary
    /// one, and the display score only breaks ties. First is safe because SelectTitles has already
    /// rejected an empty list. LINQ ordering is stable, so full ties keep input order.
    /// </summary>
    private static string SelectPreferredDisplayTitle(IReadOnlyList<SeriesTitleEntry> entries, IReadOnlyList<string> preferredLanguages)
    {
        return entries
            .OrderByDescending(entry => GetLanguagePreferenceRank(entry.Language, preferredLanguages))
            .ThenByDescending(GetDisplayPriority)
            .Select(entry => entry.Title)
            .First();
    }

    /// <summary>
    /// Can return null when every entry shares the display title's text; the winner need not be
    /// non-Latin if no better candidate exists.
    /// </summary>
    private static string? SelectPreferredNativeTitle(IReadOnlyList<SeriesTitleEntry> entries, string displayTitle)
    {
        return entries
            .Where(entry => !string.Equals(entry.Title, displayTitle, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(GetNativePriority)
            .Select(entry => entry.Title)
            .FirstOrDefault(title => !string.IsNullOrWhiteSpace(title));
    }

    private static string? SelectPreferredRomanizedTitle(IReadOnlyList<SeriesTitleEntry> entries, string displayTitle, string? nativeTitle)
    {
        return entries
            .Where(entry =>
                !string.Equals(entry.Title, displayTitle, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(entry.Title, nativeTitle, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(GetRomanizedPriority)
            .Select(entry => entry.Title)
            .FirstOrDefault(title => !string.IsNullOrWhiteSpace(title));
    }

    /// <summary>
    /// A primary, official English entry with a Latin-script title scores 1000+300+250+100 = 1650;
    /// a "native" trait subtracts 50.
    /// </summary>
    private static int GetDisplayPriority(SeriesTitleEntry entry)
    {
        var score = 0;
        if (entry.IsPrimary)
        {
            score += 1000;
        }

        if (entry.Traits.Contains("official", StringComparer.OrdinalIgnoreCase))
        {
            score += 300;
        }

        if (IsEnglishLanguage(entry.Language))
        {
            score += 250;
        }

        if (LooksLikeLatinScript(entry.Title))
        {
            score += 100;
        }

        if (entry.Traits.Contains("native", StringComparer.OrdinalIgnoreCase))
        {
            score -= 50;
        }

        return score;
    }

    /// <summary>
    /// A native-trait entry in non-Latin script with a non-Latin language tag scores 500+300+150 =
    /// 950, plus 50 if primary.
    /// </summary>
    private static int GetNativePriority(SeriesTitleEntry entry)
    {
        var score = 0;
        if (entry.Traits.Contains("native", StringComparer.OrdinalIgnoreCase))
        {
            score += 500;
        }

        if (!LooksLikeLatinScript(entry.Title))
        {
            score += 300;
        }

        if (IsNonLatinLanguage(entry.Language))
        {
            score += 150;
        }

        if (entry.IsPrimary)
        {
            score += 50;
        }

        return score;
    }

    /// <summary>
    /// A "ja-Latn" entry with a Latin title scores 500+200 = 700. An English Latin title scores
    /// 200-25 = 175, so transliterations beat translations.
    /// </summary>
    private static int GetRomanizedPriority(SeriesTitleEntry entry)
    {
        var score = 0;
        if (IsLatinTransliterationLanguage(entry.Language))
        {
            score += 500;
        }

        if (LooksLikeLatinScript(entry.Title))
        {
            score += 200;
        }

        if (entry.Traits.Contains("native", StringComparer.OrdinalIgnoreCase) &&
            IsLatinTransliterationLanguage(entry.Language))
        {
            score += 100;
        }

        if (entry.IsPrimary)
        {
            score += 50;
        }

        if (IsEnglishLanguage(entry.Language))
        {
            score -= 25;
        }

        return score;
    }

    /// <summary>
    /// This matches any tag beginning with "en", not only "en" and its subtags.
    /// </summary>
    private static bool IsEnglishLanguage(string? language) =>
        !string.IsNullOrWhiteSpace(language) &&
        language.StartsWith("en", StringComparison.OrdinalIgnoreCase);

    private static bool IsLatinTransliterationLanguage(string? language) =>
        !string.IsNullOrWhiteSpace(language) &&
        language.Contains("Latn", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null or blank language is not counted as non-Latin, so untagged entries get no bonus here.
    /// </summary>
    private static bool IsNonLatinLanguage(string? language) =>
        !string.IsNullOrWhiteSpace(language) &&
        !language.Contains("Latn", StringComparison.OrdinalIgnoreCase) &&
        !language.StartsWith("en", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A title counts as Latin when at least half of its letters have code points at or below 591.
    /// Titles with no letters at all count as Latin, because alphabeticCount stays 0.
    /// </summary>
    private static bool LooksLikeLatinScript(string? value)
    {
        var alphabeticCount = 0;
        var latinCount = 0;
        foreach (var character in value ?? string.Empty)
        {
            if (!char.IsLetter(character))
            {
                continue;
            }

            alphabeticCount++;
            if (character <= 591)
            {
                latinCount++;
            }
        }

        return alphabeticCount == 0 || latinCount * 2 >= alphabeticCount;
    }

    /// <summary>
    /// Collapses every run of whitespace into a single space and trims the ends. Returns null for
    /// null or whitespace-only input.
    /// </summary>
    internal static string? NormalizeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return string.Join(
            ' ',
            value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Array items that are strings or objects become normalized strings, deduplicated
    /// case-insensitively while keeping the first spelling and order. A valid non-array root
    /// returns its normalized raw text as a single item. Malformed JSON returns its normalized
    /// text, or an empty list if blank.
    /// </summary>
    internal static IReadOnlyList<string> ParseJsonStringList(string? rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return Array.Empty<string>();
        }

        try
        {
            using var document = JsonDocument.Parse(rawJson);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return [NormalizeText(rawJson) ?? rawJson.Trim()];
            }

            var values = new List<string>();
            foreach (var element in document.RootElement.EnumerateArray())
            {
                var candidate = element.ValueKind switch
                {
                    JsonValueKind.String => element.GetString(),
                    JsonValueKind.Object => ExtractObjectDisplayValue(element),
                    _ => null
                };

                var normalized = NormalizeText(candidate);
                if (!string.IsNullOrWhiteSpace(normalized) &&
                    !values.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                {
                    values.Add(normalized);
                }
            }

            return values;
        }
        catch (JsonException)
        {
            var normalized = NormalizeText(rawJson);
            return string.IsNullOrWhiteSpace(normalized) ? Array.Empty<string>() : [normalized];
        }
    }

    /// <summary>
    /// Tries name, then title, then label; a property of the wrong type is skipped and the next
    /// name is checked, and the method returns null when none is a string.
    /// </summary>
    private static string? ExtractObjectDisplayValue(JsonElement element)
    {
        foreach (var propertyName in new[] { "name", "title", "label" })
        {
            if (!element.TryGetProperty(propertyName, out var property) ||
                property.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            return property.GetString();
        }

        return null;
    }
}
