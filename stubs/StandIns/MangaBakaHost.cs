// Stand-in for MangaBaka's database download site: serves the series dump as the zstd archive and the
// checksum file (SHA-1 of the archive) the managed download fetches. The dump is the file given with
// `serve --mangabaka-db FILE`, else one written from sample-mangabaka.sql; it is packed on every request,
// so replacing the file publishes a new checksum.
namespace StandIns;

public static class MangaBakaHost
{
    public const string ArchivePath = "/mangabaka/series.sqlite.zst";
    public const string ChecksumPath = "/mangabaka/series.sqlite.zst.sha1";

    public static void Map(WebApplication app)
    {
        var databasePath = app.Configuration["mangabaka-db"];
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            databasePath = Path.Combine(Path.GetTempPath(), $"standins-mangabaka-{Environment.ProcessId}.sqlite");
            MangaBakaDb.Create(databasePath, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-mangabaka.sql")));
            app.Configuration["mangabaka-db"] = databasePath;
        }

        app.MapGet(ArchivePath, () => Results.Bytes(MangaBakaDb.Pack(databasePath), "application/zstd", "series.sqlite.zst"));
        app.MapGet(ChecksumPath, () => Results.Text(MangaBakaDb.ChecksumText(MangaBakaDb.Pack(databasePath), "series.sqlite.zst")));
    }
}
