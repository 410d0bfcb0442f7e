// Stand-in for MangaBaka's database download site: serves the series dump as the zstd archive and the
// checksum file (SHA-1 of the archive) the managed download fetches. The dump is the file given with
// `serve --mangabaka-db FILE`, else one written from sample-mangabaka.sql; it is packed on every request,
// so replacing the file publishes a new checksum.
namespace StandIns;

public static class MangaBakaHost
{
    public const string ArchivePath = "/mangabaka/series.sqlite.zst";
    public const string ChecksumPath = "/mangabaka/series.sqlite.zst.sha1";
    private const string DatabasePathKey = "mangabaka-db";

    /// <summary>The dump this host serves, which the API stand-in answers from too.</summary>
    public static string DatabasePath(WebApplication app) => ((Lazy<string>)((IApplicationBuilder)app).Properties[DatabasePathKey]!).Value;

    public static void Map(WebApplication app)
    {
        var configuredPath = app.Configuration["mangabaka-db"];
        // The sample dump is written on first use, to a file of this host's own.
        var databasePath = new Lazy<string>(() =>
        {
            if (!string.IsNullOrWhiteSpace(configuredPath))
            {
                return configuredPath;
            }

            var samplePath = Path.Combine(Path.GetTempPath(), $"standins-mangabaka-{Guid.NewGuid():N}.sqlite");
            MangaBakaDb.Create(samplePath, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-mangabaka.sql")));
            return samplePath;
        });
        ((IApplicationBuilder)app).Properties[DatabasePathKey] = databasePath;

        app.MapGet(ArchivePath, () => Results.Bytes(MangaBakaDb.Pack(databasePath.Value), "application/zstd", "series.sqlite.zst"));
        app.MapGet(ChecksumPath, () => Results.Text(MangaBakaDb.ChecksumText(MangaBakaDb.Pack(databasePath.Value), "series.sqlite.zst")));
    }
}
