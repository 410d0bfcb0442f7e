/*
 * Runs one update check. It fetches the manifest JSON over HTTP, records the result in the scoped
 * update store, and asks UpdateNotificationDecider whether the running server should be told about
 * it. When the answer is Notify and the version is newer than the last one announced, it sends a
 * message through the server status notifier. It marks that version as announced only after the
 * message is delivered. Each poll opens its own DI scope, so the store and its context last only
 * for that poll.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace KavitaDiscordWeb.Services.Updates;

/// <summary>
/// Fetches the release manifest named by the Updates:ManifestUrl setting, caches what it says, and
/// tells the admins' server-message webhooks once per new version that
/// <see cref="UpdateNotificationDecider"/> lets through.
/// </summary>
public sealed class UpdateManifestPoller
{
    public const string ManifestUrlSetting = "Updates:ManifestUrl";

    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Web defaults read camelCase property names case-insensitively into UpdateManifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AppVersionService _appVersion;
    private readonly ServerStatusNotifier _statusNotifier;
    private readonly ILogger<UpdateManifestPoller> _logger;

    public UpdateManifestPoller(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        IServiceScopeFactory scopeFactory,
        AppVersionService appVersion,
        ServerStatusNotifier statusNotifier,
        ILogger<UpdateManifestPoller> logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _scopeFactory = scopeFactory;
        _appVersion = appVersion;
        _statusNotifier = statusNotifier;
        _logger = logger;
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_configuration[ManifestUrlSetting]);

    /// <summary>One check. False when the manifest could not be fetched or read.</summary>
    public async Task<bool> PollOnceAsync(CancellationToken cancellationToken)
    {
        var manifest = await FetchAsync(cancellationToken);
        using var scope = _scopeFactory.CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<UpdateNotificationStore>();
        // The check is recorded and saved even when the fetch failed, with a null manifest, before
        // the false return.
        await store.RecordCheckAsync(manifest, DateTime.UtcNow, cancellationToken);
        await store.SaveChangesAsync(cancellationToken);
        if (manifest is null)
        {
            return false;
        }

        var decision = UpdateNotificationDecider.Decide(
            _appVersion.Version, _appVersion.IsDevBuild, manifest, await store.GetPreferencesAsync(cancellationToken));
        _logger.LogInformation("Update check: latest {LatestVersion}, running {CurrentVersion}: {Outcome} ({Reason}).",
            manifest.LatestVersion, _appVersion.Version, decision.Outcome, decision.Reason);
        // A check that decides against notifying still counts as a successful poll.
        if (decision.Outcome != UpdateNotifyOutcome.Notify || decision.Latest is not { } latest)
        {
            return true;
        }

        // Each version is announced once; nothing counts as announced until a webhook took it.
        if ((await store.GetStateAsync(cancellationToken)).LastNotifiedVersion is { } notified && latest <= notified)
        {
            return true;
        }

        // The release-notes link becomes a field only when the manifest carries one.
        var fields = string.IsNullOrWhiteSpace(manifest.NotesUrl)
            ? null
            : new[] { new DiscordWebhookService.ServerMessageField("Release notes", manifest.NotesUrl, Inline: false) };
        // A security notice is sent as an error and as non-routine, so the router also reaches
        // admins who switched off System Notifications. Other notices are routine and skip those
        // admins.
        var delivered = await _statusNotifier.NotifyAsync(
            decision.IsSecurity ? "🔒 Security Update Available" : "⬆️ Update Available",
            $"Version {latest} is available; this server runs {_appVersion.Version}.",
            isError: decision.IsSecurity,
            fields,
            cancellationToken,
            routine: !decision.IsSecurity);
        // When nothing was delivered, the version stays unannounced, so the next poll tries again.
        if (delivered > 0)
        {
            await store.SetLastNotifiedVersionAsync(latest.ToString(), cancellationToken);
            await store.SaveChangesAsync(cancellationToken);
        }

        return true;
    }

    private async Task<UpdateManifest?> FetchAsync(CancellationToken cancellationToken)
    {
        var url = _configuration[ManifestUrlSetting];
        if (string.IsNullOrWhiteSpace(url))
        {
            _logger.LogWarning("No update manifest URL is configured ({Setting}).", ManifestUrlSetting);
            return null;
        }

        // Any failure here, including a non-success status from EnsureSuccessStatusCode or
        // unreadable JSON, is logged and returns null. The exception filter lets the exception
        // through instead when the caller's token is cancelled.
        try
        {
            var client = _httpClientFactory.CreateClient();
            // The timeout is set on each created client and applies to the whole request.
            client.Timeout = FetchTimeout;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd(_appVersion.BuildUserAgent("Marginalia"));
            using var response = await client.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();
            var manifest = await response.Content.ReadFromJsonAsync<UpdateManifest>(JsonOptions, cancellationToken);
            // A null body or a blank LatestVersion is treated like a failed fetch.
            if (string.IsNullOrWhiteSpace(manifest?.LatestVersion))
            {
                _logger.LogWarning("The update manifest at {ManifestUrl} names no latest version.", url);
                return null;
            }

            return manifest;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "Could not fetch the update manifest from {ManifestUrl}.", url);
            return null;
        }
    }
}
