// Stand-in for MangaBaka's HTTP API: the "readers also like" call. Its answer is worked out from the rows of
// the series dump the download stand-in serves (`serve --mangabaka-db FILE`, else the sample dump): the
// other active series sharing genres or themes with the seed, scored by how much they share.
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace StandIns;

public static class MangaBakaApi
{
    public const string PathPrefix = "/mangabaka/api";

    public static void Map(WebApplication app)
    {
        app.MapGet(PathPrefix + "/v1/series/{id:int}/readers-also-like", (int id, int? limit) =>
        {
            var series = ReadTags(MangaBakaHost.DatabasePath(app));
            if (!series.TryGetValue(id, out var seedTags))
            {
                return Results.NotFound(new { error = "series not found" });
            }

            var data = series
                .Where(other => other.Key != id)
                .Select(other => new { SeriesId = other.Key, Shared = other.Value.Intersect(seedTags).Count(), All = other.Value.Union(seedTags).Count() })
                .Where(other => other.Shared > 0)
                .OrderByDescending(other => (double)other.Shared / other.All)
                .ThenBy(other => other.SeriesId)
                .Take(Math.Clamp(limit ?? 12, 1, 50))
                .Select(other => new { series_id = other.SeriesId, score = Math.Round((double)other.Shared / other.All, 3), shared_users = other.Shared });
            return Results.Json(new { data });
        });
    }

    /// <summary>Genre and theme names per active series of the dump.</summary>
    private static Dictionary<int, HashSet<string>> ReadTags(string databasePath)
    {
        using var connection = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly;Pooling=false");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, genres, genres_v2, tags_v2 FROM series WHERE state = 'active'";
        using var reader = command.ExecuteReader();
        var result = new Dictionary<int, HashSet<string>>();
        while (reader.Read())
        {
            var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var column = 1; column <= 3; column++)
            {
                if (reader.IsDBNull(column))
                {
                    continue;
                }

                using var json = JsonDocument.Parse(reader.GetString(column));
                foreach (var item in json.RootElement.EnumerateArray())
                {
                    var name = item.ValueKind == JsonValueKind.String ? item.GetString()
                        : item.TryGetProperty("name", out var property) ? property.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        tags.Add(name);
                    }
                }
            }

            result[reader.GetInt32(0)] = tags;
        }

        return result;
    }
}
