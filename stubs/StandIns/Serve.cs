// `serve`: one local web host for the HTTP services outside the program. Each stand-in host maps its
// own endpoints below; the program reaches them through its settings, never a fixed address.
namespace StandIns;

public static class Serve
{
    public static void Run(string[] args)
    {
        var app = Build(args);
        app.Run();
    }

    /// <summary>The stand-in hosts on one app, so tests can also run them in-process.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        DiscordWebhooks.Map(app);
        OidcProvider.Map(app);
        MangaBakaHost.Map(app);
        MangaBakaApi.Map(app);
        UpdateManifestHost.Map(app);
        return app;
    }
}
