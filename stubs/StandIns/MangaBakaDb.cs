// Stand-in for MangaBaka's downloadable SQLite series dump: writes a file with the `series` table in the
// columns the program's queries read (titles, tags, creators, popularity, merges), filled from made-up rows.
// Also packs such a file the way MangaBaka publishes it: a zstd archive plus a SHA-1 checksum text file.
using System.Security.Cryptography;

namespace StandIns;

public static class MangaBakaDb
{
    public const string Schema = """
CREATE TABLE series (
    id INTEGER PRIMARY KEY,
    state TEXT NOT NULL DEFAULT 'active',
    merged_with TEXT,
    type TEXT,
    titles TEXT,
    status TEXT,
    year INTEGER,
    rating REAL,
    has_anime INTEGER,
    content_rating TEXT,
    final_volume TEXT,
    final_chapter TEXT,
    total_chapters TEXT,
    published_start_date TEXT,
    published_end_date TEXT,
    genres TEXT,
    genres_v2 TEXT,
    tags_v2 TEXT,
    publishers TEXT,
    authors TEXT,
    artists TEXT,
    description TEXT,
    cover TEXT,
    source_anilist_id INTEGER,
    source_my_anime_list_id INTEGER,
    popularity_global_current INTEGER,
    popularity_global_history_1w INTEGER,
    popularity_global_history_1mo INTEGER,
    popularity_global_history_3mo INTEGER,
    popularity_type_history_1w INTEGER,
    popularity_type_history_1mo INTEGER,
    popularity_type_history_3mo INTEGER,
    popularity_global_history_1d INTEGER,
    popularity_global_history_6mo INTEGER,
    popularity_global_history_1y INTEGER,
    popularity_type_history_1d INTEGER,
    popularity_type_history_6mo INTEGER,
    popularity_type_history_1y INTEGER
);
""";

    /// <summary>`mangabaka-db FILE [--sql FILE]`.</summary>
    public static int Command(string[] args)
    {
        Create(args[1], args.Length >= 4 && args[2] == "--sql" ? File.ReadAllText(args[3]) : null);
        Console.WriteLine($"Wrote {Path.GetFullPath(args[1])}.");
        return 0;
    }

    /// <summary>Writes a new dump at <paramref name="path"/> and runs <paramref name="sql"/> on it.</summary>
    public static void Create(string path, string? sql = null) => ComicDumps.Create(path, Schema, sql);

    /// <summary>The archive MangaBaka publishes: the dump compressed with zstd.</summary>
    public static byte[] Pack(string databasePath)
    {
        using var output = new MemoryStream();
        using (var compressor = new ZstdSharp.CompressionStream(output))
        using (var input = File.OpenRead(databasePath))
        {
            input.CopyTo(compressor);
        }

        return output.ToArray();
    }

    /// <summary>The checksum file's text: the archive's SHA-1 and its file name, like sha1sum writes.</summary>
    public static string ChecksumText(byte[] archive, string fileName) =>
        $"{Convert.ToHexString(SHA1.HashData(archive)).ToLowerInvariant()}  {fileName}\n";
}
