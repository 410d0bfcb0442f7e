/*
 * Announces newly earned achievements to the server-wide Discord achievement webhook, but only for
 * users whose notification settings mark their profile public. BroadcastAsync checks that setting,
 * then the webhook's configuration and quiet hours, then reads the user's public name, slug and
 * Discord id to build the reader handed to DiscordWebhookService. Exceptions raised inside its try
 * block are logged and not rethrown.
 */
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Services.Achievements;

namespace KavitaDiscordWeb.Services
{
    public class PublicAchievementBroadcaster
    {
        private readonly AppDbContext _appContext;
        private readonly DiscordWebhookService _webhookService;
        private readonly ServerAchievementWebhookProvider _webhookProvider;
        private readonly AppUrlService _appUrlService;
        private readonly ILogger<PublicAchievementBroadcaster> _logger;

        public PublicAchievementBroadcaster(
            AppDbContext appContext,
            DiscordWebhookService webhookService,
            ServerAchievementWebhookProvider webhookProvider,
            AppUrlService appUrlService,
            ILogger<PublicAchievementBroadcaster> logger)
        {
            _appContext = appContext;
            _webhookService = webhookService;
            _webhookProvider = webhookProvider;
            _appUrlService = appUrlService;
            _logger = logger;
        }

        public async Task BroadcastAsync(
            int userId,
            string fallbackUserName,
            IReadOnlyCollection<AchievementAward> awards,
            CancellationToken cancellationToken = default)
        {
            // An empty award list returns before any database or webhook work; this check sits
            // outside the try block.
            if (awards.Count == 0)
            {
                return;
            }

            try
            {
                // A bool projection with FirstOrDefaultAsync yields false when the user has no
                // settings row, so users without settings are treated as private.
                var hasPublicProfile = await _appContext.NotificationSettings
                    .AsNoTracking()
                    .Where(setting => setting.UserId == userId)
                    .Select(setting => setting.IsProfilePublic)
                    .FirstOrDefaultAsync(cancellationToken);

                if (!hasPublicProfile)
                {
                    return;
                }

                var webhook = await _webhookProvider.GetAsync(cancellationToken);
                // A missing webhook is an expected setup state, so it is logged only at debug
                // level.
                if (!webhook.IsConfigured)
                {
                    _logger.LogDebug(
                        "User {UserId} earned {Count} achievement(s) with a public profile, but no server achievement webhook is configured",
                        userId,
                        awards.Count);
                    return;
                }

                // During the mute window the announcement is dropped, not queued; the method just
                // returns.
                if (webhook.IsMutedAt(DateTime.UtcNow))
                {
                    _logger.LogDebug(
                        "Skipping public achievement announcement for user {UserId}: server achievement webhook is in quiet hours ({MuteWindow})",
                        userId,
                        webhook.DescribeMuteWindow());
                    return;
                }

                var profileData = await _appContext.UserProfiles
                    .AsNoTracking()
                    .Where(userProfile => userProfile.UserId == userId)
                    .Select(userProfile => new
                    {
                        userProfile.PublicProfileName,
                        userProfile.PublicProfileSlug,
                        userProfile.DiscordUserId
                    })
                    .FirstOrDefaultAsync(cancellationToken);

                // Example: public name "  Ann " gives "Ann"; a blank public name with fallback
                // "bob" gives "bob"; both blank gives "User 42" for userId 42.
                var publicProfileName = Coalesce(profileData?.PublicProfileName, fallbackUserName)
                                        ?? $"User {userId}";
                string? progressUrl = null;
                // The link is built only when a slug exists and the app base URI is known;
                // otherwise the reader gets a null URL.
                if (!string.IsNullOrWhiteSpace(profileData?.PublicProfileSlug))
                {
                    var appUrl = await _appUrlService.GetAppBaseUriAsync(cancellationToken);
                    if (appUrl != null)
                    {
                        // Standard Uri resolution applies: a base ending in "/" keeps its path,
                        // while a base without the trailing slash has its last segment replaced.
                        progressUrl = new Uri(appUrl, $"user/{profileData.PublicProfileSlug}/achievements").ToString();
                    }
                }

                var reader = new DiscordWebhookService.PublicAchievementReader(
                    publicProfileName,
                    profileData?.DiscordUserId,
                    progressUrl);

                var sent = await _webhookService.SendPublicUserAchievementNotificationAsync(webhook.Url, reader, webhook.RoleIds, awards);
                // A false result is logged as a warning; the send is not retried.
                if (!sent)
                {
                    _logger.LogWarning(
                        "Failed to announce {Count} public achievement(s) for user '{DisplayName}' (ID: {UserId})",
                        awards.Count,
                        publicProfileName,
                        userId);
                }
            }
            catch (Exception ex)
            {
                // Catching Exception also absorbs cancellation, so a cancelled broadcast ends with
                // an error log rather than a thrown exception.
                _logger.LogError(ex, "Error announcing public achievements for user {UserId}", userId);
            }
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, or null when every
        /// value is blank.
        /// </summary>
        private static string? Coalesce(params string?[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
        }
    }
}
