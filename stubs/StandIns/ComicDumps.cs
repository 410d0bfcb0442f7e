// Stand-in for the two comic metadata files the program reads: the ComicVine dump (`cvdump-db`) and the
// comics.org (Grand Comics Database) series database (`comicsorg-db`). Each is a SQLite file in the schema
// the program's services query (CvDumpMetadataService.Schema, ComicsOrgMetadataService.Schema), filled with
// made-up rows from a SQL file (sample-cvdump.sql, sample-comicsorg.sql beside this file).
using KavitaDiscordWeb.Services;
using Microsoft.Data.Sqlite;

namespace StandIns;

public static class ComicDumps
{
    public static void CreateCvDump(string path, string? sql) => Create(path, CvDumpMetadataService.Schema, sql);

    public static void CreateComicsOrg(string path, string? sql) => Create(path, ComicsOrgMetadataService.Schema, sql);

    /// <summary>`cvdump-db|comicsorg-db FILE [--sql FILE]`.</summary>
    public static int Command(string[] args)
    {
        var sqlIndex = Array.IndexOf(args, "--sql");
        var sql = sqlIndex > 0 && sqlIndex + 1 < args.Length ? File.ReadAllText(args[sqlIndex + 1]) : null;
        if (args[0] == "cvdump-db")
        {
            CreateCvDump(args[1], sql);
        }
        else
        {
            CreateComicsOrg(args[1], sql);
        }

        Console.WriteLine($"Wrote {Path.GetFullPath(args[1])}.");
        return 0;
    }

    /// <summary>Writes a new SQLite file at <paramref name="path"/> with <paramref name="schema"/>, then runs <paramref name="sql"/>.</summary>
    internal static void Create(string path, string schema, string? sql)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.Delete(fullPath);
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = fullPath, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = schema + (sql ?? string.Empty);
        command.ExecuteNonQuery();
    }
}
