using System.Text.Json;

namespace KavitaDiscordWeb.Models;

/// <summary>
/// Reads and writes the per-entry volume/chapter overrides of a container archive, stored as JSON
/// keyed by the embedded file name.
/// </summary>
public static class LibraryIngestEmbeddedParseOverrides
{
    /// <summary>
    /// Missing, blank or malformed JSON gives no overrides.
    /// </summary>
    public static IReadOnlyDictionary<string, LibraryIngestEmbeddedParseOverride> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<string, LibraryIngestEmbeddedParseOverride>(StringComparer.Ordinal);
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<Dictionary<string, LibraryIngestEmbeddedParseOverride>>(json);
            return parsed is null
                ? new Dictionary<string, LibraryIngestEmbeddedParseOverride>(StringComparer.Ordinal)
                : new Dictionary<string, LibraryIngestEmbeddedParseOverride>(parsed, StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return new Dictionary<string, LibraryIngestEmbeddedParseOverride>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Bare overrides (no volume and no chapter) are dropped; with none left the stored value is null.
    /// </summary>
    public static string? Serialize(IReadOnlyDictionary<string, LibraryIngestEmbeddedParseOverride> overrides)
    {
        var kept = overrides
            .Where(pair => !pair.Value.IsBare)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        return kept.Count == 0 ? null : JsonSerializer.Serialize(kept);
    }
}
