/*
 * Configures and starts the web host in a fixed order. The data directory is derived from the
 * application connection string, logging settings are read straight from that SQLite file before
 * any service container exists, and the health registry plus the database guard run before the
 * database contexts are registered. The guard's result decides whether background workers are
 * registered and whether database initialization runs after Build. After that, OIDC settings are
 * loaded, a startup health check runs, and the middleware pipeline, Razor Pages and a JSON health
 * endpoint are mapped.
 */
using System.Security.Claims;
using KavitaDiscordWeb.Auth;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Middleware;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.Achievements;
using KavitaDiscordWeb.Services.Auth;
using KavitaDiscordWeb.Services.BackgroundJobs;
using KavitaDiscordWeb.Services.Backups;
using KavitaDiscordWeb.Services.Changelog;
using KavitaDiscordWeb.Services.MetadataProviders;
using KavitaDiscordWeb.Services.Notifications;
using KavitaDiscordWeb.Services.Updates;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;

var builder = WebApplication.CreateBuilder(args);
// Maps the switch named by CommandLineSwitch onto ConfigKey, so passing that switch on the command
// line sets the configuration value the Kavita connection resolver reads.
builder.Configuration.AddCommandLine(args, new Dictionary<string, string>
{
    [KavitaConnectionResolver.CommandLineSwitch] = KavitaConnectionResolver.ConfigKey
});

// The application database: its folder also holds the logs, the backups and the data-protection keys.
var appConnection = builder.Configuration.GetConnectionString("AppConnection") ?? "Data Source=data/app.db";
// When no path is resolved, "app.db" is used, so the data directory becomes the full path of the
// working directory.
var appDatabasePath = DatabaseBackupPaths.ResolveDatabasePath(appConnection);
var dataDirectory = Path.GetDirectoryName(Path.GetFullPath(appDatabasePath ?? "app.db"))!;
// A no-op when the folder exists; it must exist before the log file, the keys folder and the
// database are created inside it.
Directory.CreateDirectory(dataDirectory);

// Logging settings are read once, straight from the stored rows, before anything else starts.
var storedLogSettings = ReadStoredSettings(appDatabasePath,
    ApplicationSetting.LogLevelKey, ApplicationSetting.LogSqlStatementsEnabledKey, ApplicationSetting.LogRetentionDaysKey);
// Combines the environment variable, the stored level, the stored SQL flag and the configured SQL
// level into switches; App and Sql feed Serilog's ControlledBy and Override below, whose levels
// can change while running, and the same object is registered as a singleton further down.
var logSwitches = LogLevelSwitches.Create(
    Environment.GetEnvironmentVariable(LogLevelSettings.EnvironmentVariableName),
    storedLogSettings.GetValueOrDefault(ApplicationSetting.LogLevelKey),
    storedLogSettings.GetValueOrDefault(ApplicationSetting.LogSqlStatementsEnabledKey),
    builder.Configuration["Logging:LogLevel:" + LogLevelSettings.SqlSourceContext]);
var logDirectory = Path.Combine(dataDirectory, LogFileAccess.LogDirectoryName);
// SQL statements log through their own switch, ASP.NET Core's own events are fixed at Warning, and
// the file sink rolls daily, keeping the count derived from the stored retention days.
var serilogLogger = new LoggerConfiguration()
    .MinimumLevel.ControlledBy(logSwitches.App)
    .MinimumLevel.Override(LogLevelSettings.SqlSourceContext, logSwitches.Sql)
    .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
    .Enrich.FromLogContext()
    .WriteTo.Console()
    .WriteTo.File(
        Path.Combine(logDirectory, LogFileAccess.LogFilePrefix + LogFileAccess.LogFileExtension),
        rollingInterval: RollingInterval.Day,
        retainedFileCountLimit: LogRetentionSettings.ResolveRetainedFileCount(storedLogSettings.GetValueOrDefault(ApplicationSetting.LogRetentionDaysKey)))
    .CreateLogger();
// dispose: true hands the logger to the host, which disposes it on shutdown and flushes the file
// sink.
builder.Host.UseSerilog(serilogLogger, dispose: true);
builder.Services.AddSingleton(logSwitches);
builder.Services.AddSingleton(new LogPathProvider(logDirectory));
// This logger works before the container is built; the database guard, the SQL interceptors and
// the initializer all write through it.
var startupLogger = new SerilogLoggerFactory(serilogLogger).CreateLogger("Startup");

// The health registry exists before the host, so the database guard can report into it.
var health = new SystemHealthService();
// The instance is registered as-is, so the object the guard reports into is the one later resolved
// by the health endpoint.
builder.Services.AddSingleton(health);
// The guard is awaited before anything uses the database; its result gates the background workers
// and the initialization block after Build.
var appDatabaseSafe = await ApplicationDatabaseGuard.VerifyAsync(appConnection, health, startupLogger);

// Every application context switches SQLite to synchronous NORMAL through the interceptor and logs
// failed commands; ignoring PendingModelChangesWarning keeps that warning from being raised.
builder.Services.AddDbContext<AppDbContext>(options => options
    .UseSqlite(appConnection)
    .AddInterceptors(new SqliteSynchronousNormalInterceptor(), new SqliteCommandFailureInterceptor("application database", startupLogger))
    .ConfigureWarnings(warnings => warnings.Ignore(RelationalEventId.PendingModelChangesWarning)));

// Resolved once at startup from configuration (including the command-line key) and the application
// connection, then registered so every consumer reads the same resolution.
var kavitaResolution = KavitaConnectionResolver.Resolve(builder.Configuration, appConnection);
builder.Services.AddSingleton(kavitaResolution);
// The Kavita context gets only failure logging, not the synchronous-mode interceptor used on the
// application database.
builder.Services.AddDbContext<KavitaDbContext>(options => options
    .UseSqlite(kavitaResolution.ConnectionString)
    .AddInterceptors(new SqliteCommandFailureInterceptor("Kavita database", startupLogger)));
// A factory is used so the logger comes from the container while the resolution and content root
// are passed in directly.
builder.Services.AddSingleton(provider => new KavitaPathProvider(
    kavitaResolution,
    builder.Environment.ContentRootPath,
    provider.GetRequiredService<ILogger<KavitaPathProvider>>()));

// Readers sign in with their Kavita accounts. Kavita's database is read-only here, so lockout
// counting stays off.
builder.Services.AddIdentity<AppUser, AppRole>(options => options.Lockout.AllowedForNewUsers = false)
    .AddEntityFrameworkStores<KavitaDbContext>();
builder.Services.ConfigureApplicationCookie(options =>
{
    // Challenge() from a page redirects here; SignOut flows use LogoutPath.
    options.LoginPath = "/Login";
    options.LogoutPath = "/Logout";
    // No page explains a refusal, so a refused request answers a plain 403.
    options.Events.OnRedirectToAccessDenied = context =>
    {
        // Replaces the default redirect to an access-denied page, so Forbid() from any page ends
        // as a 403 with no redirect.
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return Task.CompletedTask;
    };
});
// Keys persist under the data folder's keys directory, so authentication cookies stay valid after
// a restart.
builder.Services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataDirectory, "keys")));
// Registered with empty settings; the real options come from OidcOptionsConfigurator, and the
// change-token source lets the options monitor rebuild them when settings change, with the first
// load at ReloadAsync below.
builder.Services.AddAuthentication().AddOpenIdConnect("oidc", _ => { });
builder.Services.AddSingleton<OidcSettingsService>();
builder.Services.AddSingleton<IConfigureOptions<OpenIdConnectOptions>, OidcOptionsConfigurator>();
builder.Services.AddSingleton<IOptionsChangeTokenSource<OpenIdConnectOptions>, OidcOptionsChangeTokenSource>();
// The admin policy passes only when the user is authenticated, the resource is the HttpContext,
// the name-identifier claim parses as an int, and the admin service confirms that id; a
// non-numeric id fails without a query.
builder.Services.AddAuthorization(options => options.AddPolicy(AdminOnlyAttribute.PolicyName, policy => policy
    .RequireAuthenticatedUser()
    .RequireAssertion(async context =>
        context.Resource is HttpContext httpContext
        && int.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId)
        && await httpContext.RequestServices.GetRequiredService<KavitaAdminService>().IsAdminUserAsync(userId, httpContext.RequestAborted))));

builder.Services.AddMemoryCache();
builder.Services.AddRazorPages();
builder.Services.AddSingleton<DebugHttpClientLogger>();
// Every HttpClient drops its default loggers and logs through DebugHttpClientLogger instead.
builder.Services.ConfigureHttpClientDefaults(client => client.RemoveAllLoggers().AddLogger<DebugHttpClientLogger>());
builder.Services.AddHttpClient();

// Core services.
builder.Services.AddSingleton<DiscordWebhookService>();
builder.Services.AddSingleton<ServerStatusNotifier>();
builder.Services.AddSingleton<AppVersionService>();
builder.Services.AddSingleton<ChangelogService>();
builder.Services.AddSingleton<ServerTimeZoneService>();
builder.Services.AddScoped<KavitaAdminService>();
builder.Services.AddScoped<SetupWizardService>();
builder.Services.AddScoped<AppUrlService>();
builder.Services.AddScoped<KavitaUrlService>();
builder.Services.AddScoped<UserLoginAccessService>();
builder.Services.AddScoped<UserOnboardingService>();
builder.Services.AddScoped<UserChangelogService>();
builder.Services.AddScoped<SafeModeService>();
builder.Services.AddScoped<SqliteDatabaseDiagnostics>();
builder.Services.AddScoped<IKavitaOidcUserLookup, KavitaOidcUserLookup>();
builder.Services.AddScoped<OidcUserResolver>();
builder.Services.AddScoped<DiscordUserLinkService>();
builder.Services.AddScoped<PublicProfileService>();
builder.Services.AddScoped<NotificationRouter>();

// Background jobs and their schedules.
builder.Services.AddSingleton<CronScheduleService>();
builder.Services.AddSingleton<BackgroundJobExecutionStore>();
builder.Services.AddSingleton<BackgroundJobSingleFlight>();
builder.Services.AddSingleton<BackgroundJobQueue>();
builder.Services.AddScoped<DatabaseBackupService>();
builder.Services.AddScoped<UpdateNotificationStore>();
builder.Services.AddSingleton<UpdateManifestPoller>();

// MangaBaka metadata.
builder.Services.AddHttpClient("mangabaka", (provider, client) => client.DefaultRequestHeaders.UserAgent.ParseAdd(
    provider.GetRequiredService<AppVersionService>().BuildUserAgent("Marginalia")));
builder.Services.AddScoped<LibraryTitleLanguageService>();
// ActivatorUtilities uses the explicitly passed logger for the matching constructor parameter and
// resolves the remaining ones from the container.
builder.Services.AddScoped(provider => ActivatorUtilities.CreateInstance<MangaBakaMetadataService>(
    provider, provider.GetRequiredService<ILogger<MangaBakaMetadataService>>()));
builder.Services.AddScoped<SeriesMetadataCacheService>();
builder.Services.AddScoped<SeriesMangaBakaResolver>();
// Three IMetadataMatchProvider registrations coexist; asking for
// IEnumerable<IMetadataMatchProvider> yields all of them, while resolving a single one yields the
// last registered.
builder.Services.AddScoped<IMetadataMatchProvider, MangaBakaMatchProvider>();
builder.Services.AddSingleton<MangaBakaDownloadProgressStore>();
builder.Services.AddSingleton<MangaBakaRefreshSignal>();

// Comic metadata sources.
builder.Services.AddScoped<LibraryProviderSelectionService>();
builder.Services.AddSingleton<CvDumpMatchProgressStore>();
builder.Services.AddScoped<ComicsOrgMetadataService>();
builder.Services.AddScoped<CvDumpMetadataService>();
builder.Services.AddScoped<SeriesComicsOrgResolver>();
builder.Services.AddScoped<SeriesCvDumpResolver>();
builder.Services.AddScoped<CvDumpMatchService>();
builder.Services.AddScoped<IMetadataMatchProvider, ComicsOrgMatchProvider>();
builder.Services.AddScoped<IMetadataMatchProvider, CvDumpMatchProvider>();
builder.Services.AddScoped<MetadataProviderRegistry>();

// Users, sign-in and personal settings.

// Discord notifications.
builder.Services.AddScoped<NotificationBaselineService>();
builder.Services.AddScoped<NotificationGroupService>();
builder.Services.AddScoped<ScanSummaryService>();

// Reader pages.
builder.Services.AddSingleton<BookmarkImageService>();
builder.Services.AddSingleton<BookmarkNoteMarkdownService>();
builder.Services.AddScoped<SeriesReadProgressService>();
builder.Services.AddScoped<SeriesReaderPresenceService>();
builder.Services.AddScoped<LibraryAccessService>();
builder.Services.AddScoped<LibraryBrowseService>();
builder.Services.AddScoped<DiscoverProjectionService>();
builder.Services.AddScoped<RecommendationService>();
builder.Services.AddScoped<RecommendationCacheService>();
// The typed client gets a base address only when the configured value is an absolute URI;
// otherwise BaseAddress stays unset.
builder.Services.AddHttpClient<MangaBakaApiClient>((provider, client) =>
{
    if (Uri.TryCreate(provider.GetRequiredService<IConfiguration>()[MangaBakaApiClient.BaseUrlConfigKey], UriKind.Absolute, out var baseUrl))
    {
        client.BaseAddress = baseUrl;
    }
});
// A named client keyed by the string "CreatorWorksModel".
builder.Services.AddHttpClient(nameof(KavitaDiscordWeb.Pages.CreatorWorksModel));

// Achievements.
builder.Services.Configure<AchievementProcessingOptions>(builder.Configuration.GetSection(AchievementProcessingOptions.SectionName));
builder.Services.AddScoped<ReadingAchievementService>();
builder.Services.AddScoped<ServerAchievementService>();
builder.Services.AddScoped<ServerAchievementWebhookProvider>();
builder.Services.AddScoped<PublicAchievementBroadcaster>();
builder.Services.AddScoped<SeriesFactsProvider>();
builder.Services.AddScoped<SeriesFeatShapeProvider>();
builder.Services.AddScoped<MangaBakaFactsProvider>();
builder.Services.AddScoped<AchievementEpochStore>();

// Library ingest and inventory.
builder.Services.AddSingleton<LibraryIngestLockService>();
builder.Services.AddSingleton<LibraryIngestJobCoordinator>();
builder.Services.AddSingleton<LibraryIngestArchiveService>();
builder.Services.AddSingleton<LibraryIngestImageConversionService>();
builder.Services.AddSingleton<LibraryIngestVolumeMonitor>();
builder.Services.AddScoped<LibraryIngestService>();
builder.Services.AddScoped<LibraryIngestImportService>();
builder.Services.AddScoped<LibraryInventoryScanService>();

// Background workers write to the application database, so they start only when it passed its check.
if (appDatabaseSafe)
{
    // Background jobs and their schedules. Each job is registered as a monitored hosted service
    // and as an IBackgroundJob, so /Server/Cron lists it and the queue runner can run it.
    builder.Services.AddMonitoredHostedService<BackgroundJobQueueRunner>("Background Job Queue");
    // Plain hosted service: it does not appear in the monitored list and is not registered as an
    // IBackgroundJob.
    builder.Services.AddHostedService<BackgroundJobCoordinator>();
    builder.Services.AddMonitoredHostedService<DatabaseBackupBackgroundService>("Database Backup");
    // The IBackgroundJob entry is fetched from the container by concrete type instead of being
    // constructed here, so it is whatever instance the container holds for that type.
    builder.Services.AddSingleton<IBackgroundJob>(sp => sp.GetRequiredService<DatabaseBackupBackgroundService>());
    builder.Services.AddMonitoredHostedService<UpdateNotificationCheckService>("Update Notification Check");
    builder.Services.AddSingleton<IBackgroundJob>(sp => sp.GetRequiredService<UpdateNotificationCheckService>());

    // Discord notifications.
    builder.Services.AddHostedService<NotificationBaselineStartupService>();
    builder.Services.AddMonitoredHostedService<SeriesUpdateCheckService>("Series update check");
    builder.Services.AddSingleton<IBackgroundJob>(provider => provider.GetRequiredService<SeriesUpdateCheckService>());

    // MangaBaka metadata.
    builder.Services.AddMonitoredHostedService<MangaBakaAutomaticDownloadService>("MangaBaka automatic download");

    // Comic metadata sources.
    builder.Services.AddMonitoredHostedService<CvDumpMatchBackgroundService>("ComicVine Match Service");
    builder.Services.AddSingleton<IBackgroundJob>(provider => provider.GetRequiredService<CvDumpMatchBackgroundService>());
    builder.Services.AddMonitoredHostedService<SeriesMetadataCacheRefreshService>("Series Metadata Cache Refresh Service");
    builder.Services.AddSingleton<IBackgroundJob>(provider => provider.GetRequiredService<SeriesMetadataCacheRefreshService>());

    // Reader pages.
    builder.Services.AddMonitoredHostedService<RecommendationCacheRefreshService>("Discover Recommendation Cache Refresh Service");
    builder.Services.AddSingleton<IBackgroundJob>(provider => provider.GetRequiredService<RecommendationCacheRefreshService>());

    // Achievements.
    builder.Services.AddMonitoredHostedService<ServerAchievementUpdateService>("Server Achievement Update Service");
    builder.Services.AddSingleton<IBackgroundJob>(provider => provider.GetRequiredService<ServerAchievementUpdateService>());
    builder.Services.AddMonitoredHostedService<UserAchievementUpdateService>("User Achievement Update Service");
    builder.Services.AddSingleton<IBackgroundJob>(provider => provider.GetRequiredService<UserAchievementUpdateService>());
    // Hosted only; it is not offered to the queue runner as an IBackgroundJob.
    builder.Services.AddHostedService<AchievementRedatingService>();

    // Library ingest and inventory.
    builder.Services.AddHostedService<StartupRunReconcilerService>();
    builder.Services.AddMonitoredHostedService<LibraryIngestJobRunnerService>("Library ingest job runner");
    builder.Services.AddMonitoredHostedService<LibraryIngestScanBackgroundService>("Library ingest scan");
    builder.Services.AddSingleton<IBackgroundJob>(provider => provider.GetRequiredService<LibraryIngestScanBackgroundService>());
    builder.Services.AddMonitoredHostedService<LibraryIngestImportBackgroundService>("Library ingest import");
    builder.Services.AddSingleton<IBackgroundJob>(provider => provider.GetRequiredService<LibraryIngestImportBackgroundService>());
    builder.Services.AddMonitoredHostedService<LibraryInventoryScanBackgroundService>("Library inventory scan");
    builder.Services.AddSingleton<IBackgroundJob>(provider => provider.GetRequiredService<LibraryInventoryScanBackgroundService>());
}

// Nothing can be added to builder.Services after this point.
var app = builder.Build();

if (appDatabaseSafe)
{
    // AppDbContext is scoped, so a scope is created for it and disposed at the end of this block.
    using var scope = app.Services.CreateScope();
    var appContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    // Initialization runs before the resolved Kavita path is persisted through the same context;
    // both are skipped when the database guard failed.
    DbInitializer.Initialize(appContext, startupLogger);
    await KavitaConnectionResolver.PersistResolvedPathIfNeededAsync(kavitaResolution, appContext, startupLogger);
}

// OIDC settings are loaded before the first request, whether or not the database check passed.
await app.Services.GetRequiredService<OidcSettingsService>().ReloadAsync();
await StartupHealthCheck.RunAsync(app);

// Middleware runs in the order added: this comes before request logging, the exception handler and
// routing.
app.UseMiddleware<GuruMeditationMiddleware>();
app.UseSerilogRequestLogging(RequestLogging.Configure);
// Unhandled exceptions from later middleware and pages are re-executed against the /Error page.
app.UseExceptionHandler("/Error");
app.UseStaticFiles();
app.UseRouting();
// Authentication must come before authorization, and SetupGateMiddleware sits after both, so it
// sees the signed-in user.
app.UseAuthentication();
app.UseAuthorization();
app.UseMiddleware<SetupGateMiddleware>();
app.MapRazorPages();
// Returns the overall state name and a component snapshot as JSON, with 503 in maintenance mode
// and 200 otherwise.
app.MapGet(GuruMeditationMiddleware.HealthEndpointPath, (SystemHealthService systemHealth) => Results.Json(
    new { state = systemHealth.OverallState.ToString(), components = systemHealth.Snapshot() },
    statusCode: systemHealth.IsInMaintenanceMode ? StatusCodes.Status503ServiceUnavailable : StatusCodes.Status200OK));

// Blocks until the host shuts down.
app.Run();

// Reads the given ApplicationSettings rows without going through EF; a missing file or table gives none.
static Dictionary<string, string?> ReadStoredSettings(string? databasePath, params string[] keys)
{
    // Keys compare ordinally, so they must match the setting key constants exactly.
    var values = new Dictionary<string, string?>(StringComparer.Ordinal);
    // With no path or no file, every requested key is absent and GetValueOrDefault yields null for
    // it.
    if (databasePath is null || !File.Exists(databasePath))
    {
        return values;
    }

    try
    {
        // Read-only mode, and pooling off, so disposing the connection really closes the file
        // before EF opens it later.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        connection.Open();
        foreach (var key in keys)
        {
            using var command = connection.CreateCommand();
            // The key is passed as a parameter; LIMIT 1 stops at the first matching row.
            command.CommandText = "SELECT Value FROM ApplicationSettings WHERE Key = $key LIMIT 1;";
            command.Parameters.AddWithValue("$key", key);
            // ExecuteScalar returns null when no row matches and DBNull for a NULL value; as
            // string turns both into null.
            values[key] = command.ExecuteScalar() as string;
        }
    }
    catch (SqliteException)
    {
        // First run: the table is created by the migrations below.
    }

    // Keys read before a SqliteException keep their values; the rest stay absent.
    return values;
}

public partial class Program
{
}
