/*
 * Optional volume and chapter strings, mapped to the JSON keys "volume" and "chapter".
 */
using System.Text.Json.Serialization;

namespace KavitaDiscordWeb.Models;

public sealed record LibraryIngestEmbeddedParseOverride(
    [property: JsonPropertyName("volume")] string? Volume,
    [property: JsonPropertyName("chapter")] string? Chapter)
{
    /// <summary>
    /// Not serialized; true only when both values are null, empty or whitespace.
    /// </summary>
    [JsonIgnore]
    public bool IsBare => string.IsNullOrWhiteSpace(Volume) && string.IsNullOrWhiteSpace(Chapter);
}
