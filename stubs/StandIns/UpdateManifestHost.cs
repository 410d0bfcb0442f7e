// Stand-in for the release host's update manifest the update check fetches (Updates:ManifestUrl):
// `GET /updates/manifest.json` answers the JSON file given with `serve --update-manifest FILE`, else
// update-manifest.json beside this program. The file is read on every request, so editing it changes
// the answer.
namespace StandIns;

public static class UpdateManifestHost
{
    public const string ManifestPath = "/updates/manifest.json";

    public static void Map(WebApplication app)
    {
        var file = app.Configuration["update-manifest"];
        if (string.IsNullOrWhiteSpace(file))
        {
            file = Path.Combine(AppContext.BaseDirectory, "update-manifest.json");
        }

        app.MapGet(ManifestPath, () => Results.Text(File.ReadAllText(file), "application/json"));
    }
}
