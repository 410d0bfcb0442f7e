/*
 * Builds Discord webhook messages for library notifications and delivers them over HTTP. The
 * notifications are new-series and new-chapter digests, catch-up and publishing-status alerts,
 * personal, server and public achievement announcements, and operational messages. Every public
 * sender renders an anonymous object or dictionary into embeds and hands it to
 * SendWebhookPayloadAsync. That method serializes it once and drops it if an identical rendered
 * message went to the same webhook within the flood window; otherwise it posts through
 * PostWithRateLimitAsync. The poster serializes requests per webhook URL, waits on locally tracked
 * bucket and global retry-after state, rebuilds the body for each attempt and retries on HTTP 429.
 * Rate-limit entries, the global retry deadline and flood fingerprints are instance fields, so
 * throttling and duplicate suppression only span sends made through the same instance.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KavitaDiscordWeb.Services
{
    public class DiscordWebhookService
    {
        /// <summary>
        ///     One short call-to-action line appended to webhook descriptions.
        /// </summary>
        private const string SummaryCallToAction = "See everything that landed →";

        /// <summary>
        ///     Escapes markdown link label characters so an arbitrary title stays a single link
        ///     instead of being split into several by <c>]</c> / <c>)</c>.
        /// </summary>
        private static string MarkdownLink(string text, string url, bool suppressPreview = false)
        {
            // With no URL there is nothing to link, so the text comes back verbatim, with no
            // escaping applied.
            if (string.IsNullOrWhiteSpace(url))
            {
                return text;
            }

            // Only the label is escaped, by putting a backslash before each square bracket. For
            // example `Vol [2]` becomes `Vol \[2\]`, and the URL is inserted exactly as given.
            var escaped = text.Replace("[", "\\[", StringComparison.Ordinal)
                .Replace("]", "\\]", StringComparison.Ordinal);
            // Wrapping the URL in angle brackets is Discord's markdown form for a link that does
            // not unfurl into a preview card. The covers digest uses it for its content line so
            // that line adds no preview beside the embeds.
            return suppressPreview ? $"[{escaped}](<{url}>)" : $"[{escaped}]({url})";
        }

        /// <summary>
        /// Chooses singular or plural wording for series and for chapters independently. For
        /// example, 1 series with 3 chapters gives "One series you follow picked up 3 new
        /// chapters.", while 4 series with 1 chapter gives "4 series picked up 1 new chapter.".
        /// Invariant culture keeps the digits independent of the server's culture.
        /// </summary>
        private static string BuildChapterDigestLead(int seriesCount, int totalNewChapters)
        {
            var chapterPhrase = totalNewChapters == 1
                ? "1 new chapter"
                : totalNewChapters.ToString(CultureInfo.InvariantCulture) + " new chapters";
            return seriesCount == 1
                ? $"One series you follow picked up {chapterPhrase}."
                : $"{seriesCount.ToString(CultureInfo.InvariantCulture)} series picked up {chapterPhrase}.";
        }

        /// <summary>
        ///     Builds an embed description that leads with the punchline and tucks the call to
        ///     action at the very end of the description.
        /// </summary>
        private static string BuildDescriptionWithCallToAction(string lead, string body, string? summaryUrl)
        {
            // Lead and body are always separated by a blank line. The call-to-action link follows
            // after another blank line only when a summary URL is present, so the description ends
            // with either the body or that link.
            var description = new StringBuilder(lead).Append("\n\n").Append(body);
            if (!string.IsNullOrWhiteSpace(summaryUrl))
            {
                description.Append("\n\n").Append(MarkdownLink(SummaryCallToAction, summaryUrl));
            }

            return description.ToString();
        }

        /// <summary>
        /// Footer source labels. The chapter digest combines NewChapters with an optional scope
        /// label, joined by a middle dot.
        /// </summary>
        public static class Sources
        {
            public const string NewSeries = "New series";
            public const string NewChapters = "New chapters";
            public const string CatchUp = "Catch-up reminder";
            public const string PublishingStatus = "Publishing status";
            public const string YourAchievements = "Your achievements";
            public const string CommunityAnnouncement = "Community announcement";
            public const string ServerMilestone = "Server milestone";
            public const string ServerOperations = "Server operations";
        }

        /// <summary>
        /// Null-valued properties are left out of the JSON. Anonymous-object members set to null
        /// therefore disappear from the payload instead of being sent as null: a missing url or
        /// image, the footer and timestamp on non-final cover embeds, or fields when none were
        /// given.
        /// </summary>
        private static readonly JsonSerializerOptions PayloadSerializerOptions = new()
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
        /// <summary>
        /// Holds one rate-limit entry per exact webhook URL string, compared ordinally. An entry is
        /// created on the first post and kept for the life of the instance, so two spellings of the
        /// same webhook get separate entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, WebhookRateLimitState> _rateLimitStates = new(StringComparer.Ordinal);
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<DiscordWebhookService> _logger;
        /// <summary>
        /// Upper bound for any single sleep, whether it is the wait before a request or the pause
        /// between 429 retries, even when Discord asks for longer.
        /// </summary>
        private static readonly TimeSpan MaxRateLimitWait = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Instant before which no webhook in this instance posts after a global 429. It is read
        /// and written only under _globalRetryLock and is only ever moved later.
        /// </summary>
        private DateTimeOffset _globalRetryAfter = DateTimeOffset.MinValue;
        private readonly object _globalRetryLock = new();
        /// <summary>
        /// Digest bodies list at most 20 lines and stop earlier once the text would exceed 3500
        /// characters. Whatever is left out is summarized as a count.
        /// </summary>
        private const int MaxDigestPreviewItems = 20;
        private const int MaxDigestDescriptionLength = 3500;

        // Flood detection: identical rendered payloads to the same webhook are suppressed for a
        // trailing window so the same message cannot be double-posted. Callers that need to
        // suppress *minor* variations of a message (e.g. a recomputed unread count) must filter
        // those before reaching this layer. Every suppression is logged.
        private static readonly TimeSpan FloodSuppressionWindow = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Sets the minimum time between sweeps of stale fingerprints. A sweep runs lazily from
        /// ShouldSuppressFlood, not on a timer.
        /// </summary>
        private static readonly TimeSpan FloodPruneInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Keyed by the hex SHA-256 fingerprint. The fingerprint already includes the webhook URL,
        /// so the same message sent to two webhooks is tracked separately.
        /// </summary>
        private readonly ConcurrentDictionary<string, FloodState> _recentSends = new(StringComparer.Ordinal);
        /// <summary>
        /// Starts at construction time, so the first sweep happens no earlier than five minutes
        /// after the service is created.
        /// </summary>
        private DateTimeOffset _lastFloodPrune = DateTimeOffset.UtcNow;

        /// <summary>
        /// Budget for the combined size of cover files in one covers-digest message: 6 MiB, which
        /// is 6,291,456 bytes.
        /// </summary>
        private const long MaxAttachmentBytes = 6 * 1024 * 1024;
        /// <summary>
        /// Counts every post, including the first one, so a send makes at most three retries after
        /// HTTP 429 responses.
        /// </summary>
        private const int MaxSendAttempts = 4;
        /// <summary>
        /// Public so callers can size their own batches. Embed chunking, the covers-digest branch
        /// and the public achievement cap all use it.
        /// </summary>
        public const int MaxEmbedsPerMessage = 10;

        public sealed record WebhookAttachment(string FileName, string ContentType, byte[] Content);

        /// <summary>
        /// One series' entry in a chapter digest. Entries with the same SeriesName are merged
        /// before rendering, so callers may pass several per series.
        /// </summary>
        public sealed record SeriesUpdateDigestItem(
            string SeriesName,
            int NewChapterCount,
            WebhookAttachment? Cover = null,
            string? ReadUrl = null);

        /// <summary>
        /// Per-webhook throttle. Gate admits one post at a time for the URL, and Remaining and
        /// ResetAt mirror Discord's bucket headers. Because they start at int.MaxValue and
        /// MinValue, the first post to a webhook never waits on the bucket.
        /// </summary>
        private sealed class WebhookRateLimitState
        {
            public readonly SemaphoreSlim Gate = new(1, 1);
            public DateTimeOffset ResetAt = DateTimeOffset.MinValue;
            public int Remaining = int.MaxValue;
        }

        /// <summary>
        /// LastSentAt records the last accepted delivery of a fingerprint. SuppressedSinceLastSend
        /// counts duplicates dropped since then and is changed only through Interlocked.
        /// </summary>
        private sealed class FloodState
        {
            public DateTimeOffset LastSentAt;
            public int SuppressedSinceLastSend;
        }

        public DiscordWebhookService(IHttpClientFactory httpClientFactory, ILogger<DiscordWebhookService> logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        #region Webhook Creation

        /// <summary>
        /// Posts one embed listing the names of newly added series. An empty input, or one
        /// containing only blank names, sends nothing and reports success.
        /// </summary>
        public async Task<bool> SendNewSeriesDigestAsync(
            string webhookUrl,
            IReadOnlyCollection<string> seriesNames,
            string? summaryUrl = null)
        {
            if (seriesNames.Count == 0)
            {
                return true;
            }

            // Blank names are dropped and exact duplicates are removed with case-sensitive
            // comparison, then the rest are sorted ignoring case. For example, "Berserk" and
            // "berserk" both stay and end up next to each other.
            var orderedSeries = seriesNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Reached when every supplied name was blank.
            if (orderedSeries.Count == 0)
            {
                return true;
            }

            // The lead counts distinct names; for example, 3 names give "3 new series joined the
            // library.". The body is a bullet list trimmed to 20 lines and 3500 characters by
            // BuildDigestDescription.
            var digestEmbed = new
            {
                title = "🆕 New series added",
                url = string.IsNullOrWhiteSpace(summaryUrl) ? null : summaryUrl,
                description = BuildDescriptionWithCallToAction(
                    orderedSeries.Count == 1
                        ? "A new series joined the library."
                        : orderedSeries.Count.ToString(CultureInfo.InvariantCulture) + " new series joined the library.",
                    BuildDigestDescription(orderedSeries, name => $"- {name}"),
                    summaryUrl),
                color = 3066993,
                footer = Footer("New series"),
                timestamp = DateTime.UtcNow.ToString("o")
            };

            // A single embed with no attachments, so it goes out as a plain JSON body.
            var payload = new
            {
                embeds = new[] { digestEmbed }
            };

            // Returns true when the message was delivered or suppressed as a duplicate, and false
            // when it failed or threw.
            return await SendWebhookPayloadAsync(webhookUrl, payload, "new series digest", $"{orderedSeries.Count} series");
        }

        /// <summary>
        /// Merges per-series chapter counts and then sends one of two forms: a per-series covers
        /// message or a single text digest embed. scopeLabel changes only the footer text.
        /// </summary>
        public async Task<bool> SendSeriesUpdateDigestAsync(
            string webhookUrl,
            IReadOnlyCollection<SeriesUpdateDigestItem> updates,
            string? summaryUrl = null,
            string? scopeLabel = null)
        {
            if (updates.Count == 0)
            {
                return true;
            }

            // Entries with a blank name or a non-positive count are dropped. Same-name entries
            // (compared case-sensitively) are merged by summing counts and keeping the first
            // non-null cover and the first non-blank read URL. The result is sorted by largest
            // gain, with ties ordered by name ignoring case; for example, A+2, B+5, A+1 becomes B
            // (5), A (3).
            var orderedUpdates = updates
                .Where(update => !string.IsNullOrWhiteSpace(update.SeriesName) && update.NewChapterCount > 0)
                .GroupBy(update => update.SeriesName, StringComparer.Ordinal)
                .Select(group => new SeriesUpdateDigestItem(
                    group.Key,
                    group.Sum(item => item.NewChapterCount),
                    group.Select(item => item.Cover).FirstOrDefault(cover => cover is not null),
                    group.Select(item => item.ReadUrl).FirstOrDefault(url => !string.IsNullOrWhiteSpace(url))))
                .OrderByDescending(update => update.NewChapterCount)
                .ThenBy(update => update.SeriesName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Reached when every entry had a blank name or no new chapters.
            if (orderedUpdates.Count == 0)
            {
                return true;
            }

            // Total across merged series, used in the lead and the log subject; in the example
            // above it is 8.
            var totalNewChapters = orderedUpdates.Sum(update => update.NewChapterCount);
            // Footer text becomes "New chapters" alone, or "New chapters · {scope}" when a scope
            // label is given.
            var source = string.IsNullOrWhiteSpace(scopeLabel) ? Sources.NewChapters : $"{Sources.NewChapters} · {scopeLabel}";

            // Discord embeds have no drawable image area inside the embed body, so a cover
            // embedded in a 10-pack is always tiny. A single cover, attached as a normal file and
            // pointed at by an embed's image, is the one place covers render at full size.
            if (orderedUpdates.Count <= MaxEmbedsPerMessage && orderedUpdates.Any(update => update.Cover is not null))
            {
                // Takes the covers path only for at most 10 series with at least one cover. With
                // 11 or more series, covers are ignored and the single text embed below is used.
                return await SendSeriesUpdateDigestWithCoversAsync(webhookUrl, orderedUpdates, totalNewChapters, summaryUrl, source);
            }

            // Each bullet links the series name to its read URL when it has one and ends with the
            // gain, for example "- Name (+3)".
            var payload = new
            {
                embeds = new[]
                {
                    new
                    {
                        title = "📚 New chapters",
                        url = string.IsNullOrWhiteSpace(summaryUrl) ? null : summaryUrl,
                        description = BuildDescriptionWithCallToAction(
                            BuildChapterDigestLead(orderedUpdates.Count, totalNewChapters),
                            BuildDigestDescription(orderedUpdates, update => $"- {MarkdownLink(update.SeriesName, update.ReadUrl)} (+{update.NewChapterCount})"),
                            summaryUrl),
                        color = 5814783,
                        footer = Footer(source),
                        timestamp = DateTime.UtcNow.ToString("o")
                    }
                }
            };

            return await SendWebhookPayloadAsync(
                webhookUrl,
                payload,
                "series update digest",
                $"{orderedUpdates.Count} series / {totalNewChapters} chapters");
        }

        /// <summary>
        ///     Sends the new-chapter digest as one message so each cover can be attached as a real
        ///     file and pointed at by its own embed <c>image</c>. Covers appear at full size;
        ///     anything that does not fit the per-message size budget is sent without an image
        ///     so a stack of big covers cannot fail delivery.
        /// </summary>
        private async Task<bool> SendSeriesUpdateDigestWithCoversAsync(
            string webhookUrl,
            IReadOnlyList<SeriesUpdateDigestItem> orderedUpdates,
            int totalNewChapters,
            string? summaryUrl,
            string source)
        {
            // Series without a read URL fall back to the summary link as their embed title URL,
            // and to no link at all when that is also blank.
            var summaryLink = string.IsNullOrWhiteSpace(summaryUrl) ? null : summaryUrl;
            var attachments = new List<WebhookAttachment>();
            // Running size of the covers attached so far, checked against the 6 MiB budget before
            // each new one is added.
            var attachedBytes = 0L;
            var embeds = new List<object>(orderedUpdates.Count);

            for (var index = 0; index < orderedUpdates.Count; index++)
            {
                var update = orderedUpdates[index];
                object? image = null;
                var cover = update.Cover;
                // Covers are admitted greedily in series order. A cover that would push the total
                // over budget is skipped, but a later smaller one may still fit. For example,
                // covers of 4 MiB, 3 MiB and 1 MiB attach the first and third (5 MiB), and the
                // second series' embed gets no image.
                if (cover is not null && attachedBytes + cover.Content.Length <= MaxAttachmentBytes)
                {
                    // Files are renamed cover0, cover1 and so on by attachment count, keeping the
                    // original extension, so the names stay unique. The with-expression makes a
                    // new record, leaving the caller's cover record unchanged.
                    var fileName = $"cover{attachments.Count.ToString(CultureInfo.InvariantCulture)}" + Path.GetExtension(cover.FileName);
                    attachments.Add(cover with { FileName = fileName });
                    attachedBytes += cover.Content.Length;
                    // The embed image points at the multipart file with this exact name, which
                    // BuildRequestContent sends as that file part's file name.
                    image = new { url = $"attachment://{fileName}" };
                }

                // Footer and timestamp go only on the last embed, so the message carries one
                // footer. On earlier embeds they are null and are omitted by the serializer
                // options.
                var isLast = index == orderedUpdates.Count - 1;

                // Per-series wording; for example, a count of 1 gives "1 new chapter is waiting."
                // and 4 gives "4 new chapters are waiting.".
                var chapterLabel = update.NewChapterCount == 1
                    ? "1 new chapter is waiting."
                    : update.NewChapterCount.ToString(CultureInfo.InvariantCulture) + " new chapters are waiting.";
                embeds.Add(new
                {
                    title = update.SeriesName,
                    url = string.IsNullOrWhiteSpace(update.ReadUrl) ? summaryLink : update.ReadUrl,
                    description = string.IsNullOrWhiteSpace(update.ReadUrl)
                        ? chapterLabel
                        : chapterLabel + "\n" + MarkdownLink("**Read now →**", update.ReadUrl),
                    color = 5814783,
                    image,
                    footer = isLast ? Footer(source) : null,
                    timestamp = isLast ? DateTime.UtcNow.ToString("o") : null
                });
            }

            // Content line shown above the embeds. The summary link here uses the no-preview form
            // so it does not add a link card.
            var leadIn = string.IsNullOrWhiteSpace(summaryLink)
                ? "📚 **New chapters just landed.**"
                : $"📚 **New chapters just landed.** {MarkdownLink(SummaryCallToAction, summaryLink, suppressPreview: true)}";

            // attach_files lists each file with an id equal to its list index. That matches the
            // files[index] part names BuildRequestContent emits for the same list in the same
            // order.
            var payload = new
            {
                content = leadIn,
                embeds,
                attach_files = attachments.Select((attachment, index) => new { id = index, filename = attachment.FileName }).ToList()
            };

            // Passing the attachments makes the request multipart instead of plain JSON.
            return await SendWebhookPayloadAsync(
                webhookUrl,
                payload,
                "series update digest",
                $"{orderedUpdates.Count} series / {totalNewChapters} chapters / {attachments.Count} cover(s)",
                attachments);
        }

        /// <summary>
        /// Posts a catch-up reminder for one series. The read percentage is shown with at most two
        /// decimals, so 42.5 shows as 42.5 and 33.333 as 33.33.
        /// </summary>
        public async Task<bool> SendSeriesThresholdAlertAsync(
            string webhookUrl,
            string seriesName,
            double readPercentage,
            int alertThresholdPercentage,
            int readProgressCount,
            int totalProgressCount,
            string progressUnitLabel)
        {
            // Clamped at zero, so a read count above the total never shows a negative number; for
            // example, 12 read of 10 shows 0 unread.
            var unreadCount = Math.Max(totalProgressCount - readProgressCount, 0);
            // Only the exact lowercase string "pages" selects the pages label. Any other unit,
            // including "Pages", is labelled as chapters.
            var unreadLabel = string.Equals(progressUnitLabel, "pages", StringComparison.Ordinal)
                ? "Unread Pages"
                : "Unread Chapters";
            var readPercentageLabel = readPercentage.ToString("0.##", CultureInfo.InvariantCulture);

            // Three inline fields: the configured threshold, read/total in the caller's unit, and
            // the unread count.
            var payload = new
            {
                embeds = new[]
                {
                    new
                    {
                        title = "⏰ Time to Catch Up",
                        description = $"**{seriesName}** has fallen to **{readPercentageLabel}%** read.",
                        color = 15105570,
                        fields = new[]
                        {
                            new
                            {
                                name = "Alert Threshold",
                                value = $"{alertThresholdPercentage}%",
                                inline = true
                            },
                            new
                            {
                                name = "Progress",
                                value = $"{readProgressCount}/{totalProgressCount} {progressUnitLabel}",
                                inline = true
                            },
                            new
                            {
                                name = unreadLabel,
                                value = unreadCount.ToString(CultureInfo.InvariantCulture),
                                inline = true
                            }
                        },
                        footer = Footer("Catch-up reminder"),
                        timestamp = DateTime.UtcNow.ToString("o")
                    }
                }
            };

            // The series name alone serves as the log subject.
            return await SendWebhookPayloadAsync(webhookUrl, payload, "threshold alert", seriesName);
        }

        public async Task<bool> SendSeriesPublishingStatusChangeAlertAsync(
            string webhookUrl,
            string seriesName,
            string? previousStatus,
            string? currentStatus,
            string? mangaBakaUrl)
        {
            // Null or blank statuses are shown as "Unknown" so the embed fields always have a value.
            var previousDisplay = FormatMetadataLabel(previousStatus) ?? "Unknown";
            // Both statuses go through FormatMetadataLabel; for example, "ON_HIATUS" shows as "On
            // Hiatus", and null or blank shows as "Unknown".
            var currentDisplay = FormatMetadataLabel(currentStatus) ?? "Unknown";

            var payload = new
            {
                embeds = new[]
                {
                    new
                    {
                        // The title links to the external series page only when a URL was
                        // supplied. The source named in the description is fixed text.
                        title = "📣 Publishing status changed",
                        url = string.IsNullOrWhiteSpace(mangaBakaUrl) ? null : mangaBakaUrl,
                        description = $"**{seriesName}** changed from **{previousDisplay}** to **{currentDisplay}** on MangaBaka.",
                        color = 16098851,
                        fields = new object[]
                        {
                            new
                            {
                                name = "Previous Status",
                                value = previousDisplay,
                                inline = true
                            },
                            new
                            {
                                name = "Current Status",
                                value = currentDisplay,
                                inline = true
                            }
                        },
                        footer = Footer("Publishing status"),
                        timestamp = DateTime.UtcNow.ToString("o")
                    }
                }
            };

            // The log subject records both statuses, for example "Name (Releasing -> Completed)".
            return await SendWebhookPayloadAsync(
                webhookUrl,
                payload,
                "series publishing-status alert",
                $"{seriesName} ({previousDisplay} -> {currentDisplay})");
        }

        /// <summary>
        /// Accepts an absolute URI whose host is discord.com or ends in .discord.com and whose path
        /// contains /api/webhooks/. A host such as canary.discord.com passes, while notdiscord.com
        /// fails because the suffix check requires the leading dot.
        /// </summary>
        public bool IsValidDiscordWebhookUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }

            return (uri.Host.Equals("discord.com", StringComparison.OrdinalIgnoreCase)
                    || uri.Host.EndsWith(".discord.com", StringComparison.OrdinalIgnoreCase))
                   && uri.AbsolutePath.Contains("/api/webhooks/");
        }

        /// <summary>
        /// Either id may be null when Discord's response lacks the property.
        /// </summary>
        public sealed record WebhookIdentity(string? ChannelId, string? GuildId);

        /// <summary>
        /// Resolves the Discord channel and server a webhook is attached to via Discord's own
        /// token-authenticated lookup endpoint. Returns null when the URL is not a Discord webhook
        /// or Discord refuses to answer, so callers should treat a null result as "leave it for
        /// later" rather than as evidence the webhook is missing.
        /// </summary>
        public async Task<WebhookIdentity?> ResolveWebhookIdentityAsync(string webhookUrl, CancellationToken cancellationToken = default)
        {
            // Malformed or non-Discord URLs return null without any network call.
            if (!IsValidDiscordWebhookUrl(webhookUrl))
            {
                return null;
            }

            try
            {
                // A fresh factory client with a 10-second timeout. Cancellation through the token
                // propagates to the caller instead of returning null.
                var httpClient = _httpClientFactory.CreateClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                // The lookup is a GET on the webhook URL itself, whose token in the path
                // authenticates it.
                using var response = await httpClient.GetAsync(webhookUrl, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogDebug(
                        "Webhook identity lookup returned {StatusCode}; leaving channel unresolved",
                        response.StatusCode);
                    return null;
                }

                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                // An empty or non-JSON body throws JsonException, which is caught below. A body
                // that is the JSON literal null yields null here.
                var root = JsonNode.Parse(body);
                if (root is null)
                {
                    return null;
                }

                // Missing properties give null ids. A property holding a non-string value throws
                // when read, and the catch below turns that into a null result for the whole
                // lookup.
                return new WebhookIdentity(
                    root["channel_id"]?.GetValue<string?>(),
                    root["guild_id"]?.GetValue<string?>());
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Failures are logged only at Debug level, so an unresolved channel is quiet in
                // normal logs.
                _logger.LogDebug(ex, "Webhook identity lookup failed; leaving channel unresolved");
                return null;
            }
        }

        /// <summary>
        /// Builds one embed per award, ordered by metric type and then by target, and sends them in
        /// batches of up to 10 embeds.
        /// </summary>
        public async Task<bool> SendAchievementNotificationAsync(
            string webhookUrl,
            IReadOnlyCollection<KavitaDiscordWeb.Services.Achievements.AchievementAward> achievements)
        {
            if (achievements.Count == 0) return true;

            // Ordinal ordering by metric type groups each metric's tiers together, lowest target
            // first.
            var orderedAchievements = achievements
                .OrderBy(achievement => achievement.MetricType, StringComparer.Ordinal)
                .ThenBy(achievement => achievement.TargetValue)
                .ToList();

            var embeds = orderedAchievements.Select(achievement =>
            {
                // Completion percent is capped at 100, and a zero or negative target counts as
                // 100. For example, 45 of 60 gives 75, and 80 of 50 gives 100.
                var progressPercentage = achievement.TargetValue > 0
                    ? Math.Min(100, (double)achievement.CurrentValue / achievement.TargetValue * 100)
                    : 100;

                // Five inline fields; Tier shows both forms, for example "4 (IV)".
                var fields = new List<object>
                {
                    new { name = "Metric", value = achievement.MetricDisplayName, inline = true },
                    new { name = "Tier", value = $"{achievement.Tier} ({ToRoman(achievement.Tier)})", inline = true },
                    new { name = "Progress", value = $"{achievement.FormattedCurrent} / {achievement.FormattedTarget}", inline = true },
                    new { name = "Completion", value = $"{progressPercentage:0.##}%", inline = true },
                    new { name = "Unlocked At", value = achievement.EarnedAt.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture), inline = true }
                };

                // A Period field is added only when the award carries a non-blank period label.
                if (!string.IsNullOrWhiteSpace(achievement.PeriodLabel))
                {
                    fields.Add(new { name = "Period", value = achievement.PeriodLabel, inline = true });
                }

                // Feats of strength get their own title and color. The timestamp is the award's
                // earn time, not the send time.
                return new
                {
                    title = achievement.IsFeatOfStrength ? "🏆 Feat of Strength Unlocked" : "🎉 Achievement Unlocked",
                    description = achievement.Emoji + " **" + achievement.Title + "**",
                    color = achievement.IsFeatOfStrength ? 16766720 : 15844367,
                    fields = fields.ToArray(),
                    footer = Footer("Your achievements"),
                    timestamp = achievement.EarnedAt.ToString("o")
                };
            }).ToArray();

            // More than 10 awards go out as several messages through SendEmbedBatchesAsync.
            return await SendEmbedBatchesAsync(webhookUrl, embeds, "achievement", $"{orderedAchievements.Count} achievement(s)");
        }

        /// <summary>
        /// Discord caps a webhook message at 10 embeds. A batch that fits (the common path) is
        /// sent as a single message. Larger batches ride consecutive messages with
        /// caller-supplied message extras (e.g. role pings) attached only to the first one.
        /// </summary>
        private async Task<bool> SendEmbedBatchesAsync(
            string webhookUrl,
            IReadOnlyList<object> embeds,
            string notificationType,
            string logSubject,
            IReadOnlyDictionary<string, object?>? firstMessageExtras = null)
        {
            // An empty list sends nothing and counts as success.
            if (embeds.Count == 0) return true;

            // Every chunk is attempted even after one fails. The result is true only if each chunk
            // was delivered or suppressed as a duplicate.
            var allSucceeded = true;
            var isFirstMessage = true;
            // Chunk splits in order; for example, 23 embeds become messages of 10, 10 and 3.
            foreach (var embedChunk in embeds.Chunk(MaxEmbedsPerMessage))
            {
                // The payload is a dictionary so extras can be added as keys. An extra whose key
                // is "embeds" would replace the chunk.
                var payload = new Dictionary<string, object?> { ["embeds"] = embedChunk };
                if (isFirstMessage && firstMessageExtras is not null)
                {
                    foreach (var extra in firstMessageExtras)
                    {
                        payload[extra.Key] = extra.Value;
                    }
                }

                // Each chunk passes the flood check on its own, so an identical chunk repeated
                // within the window is suppressed.
                var sent = await SendWebhookPayloadAsync(webhookUrl, payload, notificationType, logSubject);
                allSucceeded &= sent;
                isFirstMessage = false;
            }

            return allSucceeded;
        }

        /// <summary>
        /// Same embeds as the personal notification, but with server wording and colors and no
        /// Period field, plus role pings on the first message.
        /// </summary>
        public async Task<bool> SendServerAchievementNotificationAsync(
            string webhookUrl,
            IReadOnlyCollection<string> roleIds,
            IReadOnlyCollection<KavitaDiscordWeb.Services.Achievements.AchievementAward> achievements)
        {
            if (achievements.Count == 0) return true;

            var orderedAchievements = achievements
                .OrderBy(achievement => achievement.MetricType, StringComparer.Ordinal)
                .ThenBy(achievement => achievement.TargetValue)
                .ToList();

            var embeds = orderedAchievements.Select(achievement =>
            {
                var progressPercentage = achievement.TargetValue > 0
                    ? Math.Min(100, (double)achievement.CurrentValue / achievement.TargetValue * 100)
                    : 100;

                var fields = new List<object>
                {
                    new { name = "Metric", value = achievement.MetricDisplayName, inline = true },
                    new { name = "Tier", value = $"{achievement.Tier} ({ToRoman(achievement.Tier)})", inline = true },
                    new { name = "Progress", value = $"{achievement.FormattedCurrent} / {achievement.FormattedTarget}", inline = true },
                    new { name = "Completion", value = $"{progressPercentage:0.##}%", inline = true },
                    new { name = "Unlocked At", value = achievement.EarnedAt.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture), inline = true }
                };

                // Feats of strength get a louder title and an extra italic line in the
                // description.
                var levelUpLabel = achievement.IsFeatOfStrength ? "🏆✨ Server Feat of Strength Unlocked! ✨🏆" : "🏆 Server Milestone Unlocked";
                var descriptionText = achievement.IsFeatOfStrength
                    ? achievement.Emoji + " **" + achievement.Title + "**\n*A rare, hidden community feat — the whole server pulled this off together.*"
                    : achievement.Emoji + " **" + achievement.Title + "**";

                return new
                {
                    title = levelUpLabel,
                    description = descriptionText,
                    color = achievement.IsFeatOfStrength ? 16766720 : 5814783,
                    fields = fields.ToArray(),
                    footer = Footer("Server milestone"),
                    timestamp = achievement.EarnedAt.ToString("o")
                };
            }).ToArray();

            // Role mentions and their allowed_mentions go only into the first message, so later
            // chunks do not ping again. An empty parse list means only the listed role ids may
            // ping.
            var extras = new Dictionary<string, object?>
            {
                ["content"] = DiscordRoleMentions.ToMentions(roleIds),
                ["allowed_mentions"] = new { parse = Array.Empty<string>(), roles = roleIds.ToArray() }
            };
            // The extras dictionary is applied to the first chunk only, inside
            // SendEmbedBatchesAsync.
            return await SendEmbedBatchesAsync(webhookUrl, embeds, "server achievement", $"{orderedAchievements.Count} server achievement(s)", extras);
        }

        /// <summary>
        /// Announces one reader's awards in a single message: a highlight line, optional role
        /// mentions and at most 10 embeds.
        /// </summary>
        public async Task<bool> SendPublicUserAchievementNotificationAsync(
            string webhookUrl,
            PublicAchievementReader reader,
            IReadOnlyCollection<string> roleIds,
            IReadOnlyCollection<KavitaDiscordWeb.Services.Achievements.AchievementAward> achievements)
        {
            if (achievements.Count == 0) return true;

            var orderedAchievements = achievements
                .OrderBy(achievement => achievement.MetricType, StringComparer.Ordinal)
                .ThenBy(achievement => achievement.TargetValue)
                .ToList();

            // When no mention is produced, the display name is shown markdown-escaped and in bold
            // instead.
            var mention = DiscordUserId.ToMention(reader.DiscordUserId);
            var announcedName = mention ?? $"**{EscapeMarkdown(reader.DisplayName)}**";
            // One award names its escaped title; several give a count, for example "just unlocked
            // **3 achievements**!".
            var highlight = orderedAchievements.Count == 1
                ? $"🎉 {announcedName} just unlocked **{EscapeMarkdown(orderedAchievements[0].Title)}**!"
                : $"🎉 {announcedName} just unlocked **{orderedAchievements.Count} achievements**!";

            // Only the first 10 ordered awards get embeds, so this path always sends exactly one
            // message.
            var heldEmbeds = orderedAchievements.Take(MaxEmbedsPerMessage).Select(achievement =>
            {
                var fields = new List<object>
                {
                    new { name = "Metric", value = achievement.MetricDisplayName, inline = true },
                    new { name = "Tier", value = $"{achievement.Tier} ({ToRoman(achievement.Tier)})", inline = true },
                    new { name = "Progress", value = $"{achievement.FormattedCurrent} / {achievement.FormattedTarget}", inline = true },
                };
                if (!string.IsNullOrWhiteSpace(achievement.PeriodLabel))
                {
                    fields.Add(new { name = "Period", value = achievement.PeriodLabel, inline = true });
                }

                return new
                {
                    title = achievement.IsFeatOfStrength ? "🏆 Feat of Strength Unlocked" : "🎉 Achievement Unlocked",
                    description = $"{achievement.Emoji} **{achievement.Title}**\n{achievement.Description}",
                    color = achievement.IsFeatOfStrength ? 16766720 : 15844367,
                    author = new { name = reader.DisplayName, url = reader.ProfileUrl },
                    fields = fields.ToArray(),
                    footer = Footer("Community announcement"),
                    timestamp = achievement.EarnedAt.ToString("o")
                };
            }).ToArray();

            // Anything past Discord's 10-embed cap collapses into one closing line so the
            // message always delivers; the subscriber's full activity stays a click away.
            var overflow = orderedAchievements.Count - heldEmbeds.Length;
            // For example, 13 awards give 10 embeds plus "…and 3 more — see the full profile.".
            var content = overflow > 0
                ? $"{highlight}\n*…and {overflow} more — see the full profile.*"
                : highlight;

            // Role mentions, when ToMentions returns any, are put on their own line above the
            // highlight.
            var roleMentions = DiscordRoleMentions.ToMentions(roleIds);
            if (roleMentions is not null)
            {
                content = roleMentions + "\n" + content;
            }

            // parse is empty, so only ids listed here can ping. The user list holds the reader's
            // id only when a mention was actually produced.
            return await SendWebhookPayloadAsync(
                webhookUrl,
                new
                {
                    content,
                    embeds = heldEmbeds,
                    allowed_mentions = new
                    {
                        parse = Array.Empty<string>(),
                        users = mention is null ? Array.Empty<string>() : new[] { reader.DiscordUserId },
                        roles = roleIds.ToArray()
                    }
                },
                "public achievement",
                $"{reader.DisplayName} ({orderedAchievements.Count} achievement(s))");
        }

        /// <summary>
        /// Prefixes a backslash to each listed markdown or mention character; for example, "a_b*c"
        /// becomes "a\_b\*c".
        /// </summary>
        private static string EscapeMarkdown(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                // The backslash itself is in the set, so a backslash already in the input cannot
                // combine with the next escape.
                if (c is '\\' or '*' or '_' or '~' or '|' or '>' or '#' or '@' or '`')
                {
                    sb.Append('\\');
                }
                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Blank title or description returns false without sending, unlike the digests, which
        /// return true for empty input.
        /// </summary>
        public async Task<bool> SendServerMessageNotificationAsync(string webhookUrl, string title, string description, bool isError, IReadOnlyCollection<ServerMessageField>? fields = null)
        {
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(description)) return false;

            var payload = new
            {
                embeds = new[]
                {
                    new
                    {
                        // Fields with a blank name or value are dropped. A null fields argument
                        // leaves fields null, so the property is omitted from the embed.
                        title,
                        description,
                        color = isError ? 15158332 : 5763719,
                        fields = fields?.Where(field => !string.IsNullOrWhiteSpace(field.Name) && !string.IsNullOrWhiteSpace(field.Value))
                            .Select(field => new { name = field.Name, value = field.Value, inline = field.Inline })
                            .ToArray(),
                        footer = Footer("Server operations"),
                        timestamp = DateTime.UtcNow.ToString("o")
                    }
                }
            };

            return await SendWebhookPayloadAsync(webhookUrl, payload, "server message", title);
        }

        /// <summary>
        /// Greedy Roman conversion with subtractive pairs; for example, 14 becomes X then IV,
        /// giving "XIV". Zero and negative numbers come back as plain digits, and 4000 becomes
        /// "MMMM".
        /// </summary>
        private static string ToRoman(int number)
        {
            if (number <= 0) return number.ToString(CultureInfo.InvariantCulture);

            // Values are in descending order and include the subtractive pairs, which the greedy
            // loop needs to produce canonical numerals.
            ReadOnlySpan<int> values = [1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1];
            ReadOnlySpan<string> symbols = ["M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I"];

            var result = string.Empty;
            for (var i = 0; i < values.Length; i++)
            {
                while (number >= values[i])
                {
                    result += symbols[i];
                    number -= values[i];
                }
            }
            return result;
        }

        #endregion

        #region Webhook Helpers

        /// <summary>
        /// Sends a rendered webhook payload. When <paramref name="attachments"/> is supplied the
        /// payload goes out as a multipart/form-data message: message fields are serialized to a
        /// <c>payload_json</c> part and each attachment to its own <c>files[n]</c> part, with the
        /// file name matching the <c>attachment://</c> URL the embed references.
        /// </summary>
        private async Task<bool> SendWebhookPayloadAsync(
            string webhookUrl,
            object payload,
            string notificationType,
            string logSubject,
            IReadOnlyList<WebhookAttachment>? attachments = null)
        {
            // Serialization, fingerprinting and sending all sit inside this try, so any exception
            // is logged and reported as false.
            try
            {
                // Serialized once. The same string feeds the fingerprint and every attempt's
                // request body.
                var jsonPayload = JsonSerializer.Serialize(payload, PayloadSerializerOptions);

                var fingerprint = ComputeFloodFingerprint(webhookUrl, jsonPayload);
                // A suppressed duplicate reports true, so callers treat it like a delivered
                // message.
                if (ShouldSuppressFlood(fingerprint))
                {
                    _logger.LogInformation("Suppressed duplicate Discord {NotificationType} webhook for {Subject} (identical message already sent within {WindowSeconds:0}s).",
                        notificationType, logSubject, FloodSuppressionWindow.TotalSeconds);
                    return true;
                }

                _logger.LogDebug("Sending Discord {NotificationType} webhook for {Subject}", notificationType, logSubject);

                // A factory rather than content, so each retry gets a freshly built body.
                var (success, statusCode, responseBody) = await PostWithRateLimitAsync(
                    webhookUrl,
                    () => BuildRequestContent(jsonPayload, attachments),
                    notificationType,
                    logSubject);

                if (success)
                {
                    // Only accepted deliveries mark the fingerprint. A failed send leaves no mark,
                    // so a caller's later retry of the same message is not suppressed.
                    var suppressedSinceLastSend = MarkFloodSent(fingerprint);
                    if (suppressedSinceLastSend > 0)
                    {
                        _logger.LogInformation("Sent Discord {NotificationType} webhook for {Subject} after suppressing {SuppressedCount} identical duplicate(s) in the preceding window.",
                            notificationType, logSubject, suppressedSinceLastSend);
                    }
                    else
                    {
                        _logger.LogInformation("Successfully sent Discord {NotificationType} webhook for {Subject}", notificationType, logSubject);
                    }

                    return true;
                }

                // The response body is read only for failed statuses, so it is empty on success
                // and filled here.
                _logger.LogWarning("Failed to send Discord {NotificationType} webhook for {Subject}. Status: {StatusCode}, Response: {Response}",
                    notificationType, logSubject, statusCode, responseBody);
                return false;
            }
            catch (Exception ex)
            {
                // Covers serialization, network and parsing errors alike, all of which yield
                // false.
                _logger.LogError(ex, "Error sending Discord {NotificationType} webhook for {Subject}", notificationType, logSubject);
                return false;
            }
        }

        /// <summary>
        /// Builds a fresh request body for each send attempt. A multipart body cannot be replayed
        /// after a rate-limit retry (<see cref="MultipartFormDataContent"/> may be sent once), and
        /// <see cref="ByteArrayContent"/> streams do not seek back to zero.
        /// </summary>
        private static HttpContent BuildRequestContent(string jsonPayload, IReadOnlyList<WebhookAttachment>? attachments)
        {
            // Without attachments the payload is the whole body as application/json.
            if (attachments is null || attachments.Count == 0)
            {
                return new StringContent(jsonPayload, Encoding.UTF8, "application/json");
            }

            // Multipart form: the message JSON goes in a part named payload_json, followed by one
            // part per file.
            var multipart = new MultipartFormDataContent();
            multipart.Add(new StringContent(jsonPayload, Encoding.UTF8, "application/json"), "payload_json");
            for (var index = 0; index < attachments.Count; index++)
            {
                var attachment = attachments[index];
                // Each call wraps the attachment bytes in new part objects, which is what lets a
                // retry send the files again.
                var part = new ByteArrayContent(attachment.Content);
                part.Headers.ContentType = new MediaTypeHeaderValue(attachment.ContentType);
                multipart.Add(part, "files[" + index.ToString(CultureInfo.InvariantCulture) + "]", attachment.FileName);
            }

            return multipart;
        }

        /// <summary>
        ///     Posts a webhook while serializing requests per webhook and respecting Discord HTTP 429 responses.
        /// </summary>
        private async Task<(bool Success, HttpStatusCode StatusCode, string ResponseBody)> PostWithRateLimitAsync(
            string webhookUrl,
            Func<HttpContent> contentFactory,
            string notificationType,
            string logSubject)
        {
            // Per-URL state is created lazily and shared by every send to that URL.
            var state = _rateLimitStates.GetOrAdd(webhookUrl, _ => new WebhookRateLimitState());
            // The gate is held for the whole retry sequence, sleeps included. Sends to the same
            // webhook queue behind it, while different webhooks proceed in parallel.
            await state.Gate.WaitAsync();
            try
            {
                for (var attempt = 1; attempt <= MaxSendAttempts; attempt++)
                {
                    // Runs before every attempt, so bucket exhaustion or a global pause recorded
                    // by an earlier response delays this one.
                    await WaitForRateLimitWindowAsync(state, notificationType, logSubject);

                    var httpClient = _httpClientFactory.CreateClient();
                    // New content for each attempt, disposed after the post.
                    using var content = contentFactory();
                    var response = await httpClient.PostAsync(webhookUrl, content);
                    // Headers from every response, including successes and 429s, refresh the
                    // bucket state.
                    UpdateStateFromHeaders(state, response.Headers);

                    // Any status other than 429 ends the loop; success and other failures are both
                    // returned as-is.
                    if (response.StatusCode != HttpStatusCode.TooManyRequests)
                    {
                        var body = response.IsSuccessStatusCode
                            ? string.Empty
                            : await response.Content.ReadAsStringAsync();

                        return (response.IsSuccessStatusCode, response.StatusCode, body);
                    }

                    // The 429 body is read to find retry_after and the global flag.
                    var responseBody = await response.Content.ReadAsStringAsync();
                    var (retryAfter, isGlobal) = ResolveRetryAfter(response, responseBody);
                    // A global limit pauses all webhooks in this instance. Otherwise only this
                    // URL's bucket is marked empty until the retry time.
                    if (isGlobal)
                    {
                        SetGlobalRetryAfter(retryAfter);
                    }
                    else
                    {
                        // Setting Remaining to 0 makes the next WaitForRateLimitWindowAsync honor
                        // ResetAt.
                        state.Remaining = 0;
                        state.ResetAt = DateTimeOffset.UtcNow + retryAfter;
                    }

                    // The last attempt returns the 429 immediately without sleeping.
                    if (attempt >= MaxSendAttempts)
                    {
                        _logger.LogWarning("Discord rate limited {NotificationType} webhook for {Subject} after {Attempts} attempts; giving up.",
                            notificationType, logSubject, attempt);
                        return (false, response.StatusCode, responseBody);
                    }

                    // The sleep is capped at 30 seconds, while the log shows the unclamped value.
                    // For example, a 45-second retry_after sleeps 30 seconds here, then the
                    // pre-attempt wait sleeps roughly the remaining 15 seconds.
                    var delay = ClampDelay(retryAfter);
                    _logger.LogWarning("Discord rate limited {NotificationType} webhook for {Subject} (global={Global}); waiting {DelaySeconds:0.###}s before retry {Attempt}/{Max}.",
                        notificationType, logSubject, isGlobal, retryAfter.TotalSeconds, attempt, MaxSendAttempts);
                    await Task.Delay(delay);
                }

                return (false, HttpStatusCode.TooManyRequests, string.Empty);
            }
            finally
            {
                // Released in finally, so an exception during a post or a sleep does not leave the
                // webhook blocked.
                state.Gate.Release();
            }
        }

        /// <summary>
        ///     Waits until the local Discord bucket/global state says the next request is allowed.
        /// </summary>
        private async Task WaitForRateLimitWindowAsync(WebhookRateLimitState state, string notificationType, string logSubject)
        {
            // Waits until the later of two times: the global deadline, and this bucket's reset
            // when the bucket is empty. For example, with Remaining 0 and ResetAt two seconds
            // away, it waits about two seconds.
            var now = DateTimeOffset.UtcNow;
            DateTimeOffset globalRetryAfter;
            // DateTimeOffset is a multi-field struct, so it is read under the same lock used for
            // writing to avoid a torn value.
            lock (_globalRetryLock)
            {
                globalRetryAfter = _globalRetryAfter;
            }

            var wakeAt = globalRetryAfter;
            // A bucket with requests remaining is ignored, even if its reset time lies in the
            // future.
            if (state.Remaining <= 0 && state.ResetAt > wakeAt)
            {
                wakeAt = state.ResetAt;
            }

            // Both times already passed, so there is no wait.
            if (wakeAt <= now)
            {
                return;
            }

            // A single clamped sleep of at most 30 seconds; the state is not rechecked afterwards.
            var delay = ClampDelay(wakeAt - now);
            _logger.LogDebug("Throttling Discord {NotificationType} webhook for {Subject}; waiting {DelaySeconds:0.###}s for rate-limit window.",
                notificationType, logSubject, delay.TotalSeconds);
            await Task.Delay(delay);
        }

        /// <summary>
        ///     Stores local remaining/reset state from Discord headers for future requests.
        /// </summary>
        private void UpdateStateFromHeaders(WebhookRateLimitState state, HttpResponseHeaders headers)
        {
            // An unparseable or missing header leaves the previous Remaining value in place.
            if (TryGetHeaderValue(headers, "X-RateLimit-Remaining", out var remainingHeader)
                && int.TryParse(remainingHeader, NumberStyles.Integer, CultureInfo.InvariantCulture, out var remaining))
            {
                state.Remaining = remaining;
            }

            // Fractional seconds are accepted, for example "0.5". Zero or negative values leave
            // ResetAt unchanged.
            if (TryGetHeaderValue(headers, "X-RateLimit-Reset-After", out var resetAfterHeader)
                && double.TryParse(resetAfterHeader, NumberStyles.Float, CultureInfo.InvariantCulture, out var resetAfterSeconds)
                && resetAfterSeconds > 0)
            {
                state.ResetAt = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(resetAfterSeconds);
            }
        }

        /// <summary>
        ///     Resolves retry delay from HTTP headers and Discord JSON body fields.
        /// </summary>
        private static (TimeSpan RetryAfter, bool IsGlobal) ResolveRetryAfter(HttpResponseMessage response, string responseBody)
        {
            // Retry delay is taken from the first source that has one, in this order: the
            // Retry-After header (delta or date), then X-RateLimit-Reset-After, then the body's
            // retry_after.
            TimeSpan? retryAfter = null;

            var headerRetryAfter = response.Headers.RetryAfter;
            if (headerRetryAfter is not null)
            {
                if (headerRetryAfter.Delta is { } delta)
                {
                    retryAfter = delta;
                }
                else if (headerRetryAfter.Date is { } retryAt)
                {
                    // A date already in the past gives a negative span, which falls to the
                    // one-second default below.
                    retryAfter = retryAt - DateTimeOffset.UtcNow;
                }
            }

            if (retryAfter is null && TryGetHeaderValue(response.Headers, "X-RateLimit-Reset-After", out var resetAfter)
                && double.TryParse(resetAfter, NumberStyles.Float, CultureInfo.InvariantCulture, out var resetAfterSeconds))
            {
                retryAfter = TimeSpan.FromSeconds(resetAfterSeconds);
            }

            // bool.TryParse accepts "true" in any letter case. A missing or unparseable header
            // leaves the flag false unless the body sets it.
            var isGlobal = TryGetHeaderValue(response.Headers, "X-RateLimit-Global", out var globalHeader)
                && bool.TryParse(globalHeader, out var parsedGlobal)
                && parsedGlobal;

            if (!string.IsNullOrWhiteSpace(responseBody))
            {
                try
                {
                    using var doc = JsonDocument.Parse(responseBody);
                    var root = doc.RootElement;

                    if (retryAfter is null
                        && root.TryGetProperty("retry_after", out var retryAfterElement)
                        && retryAfterElement.TryGetDouble(out var retryAfterSeconds))
                    {
                        retryAfter = TimeSpan.FromSeconds(retryAfterSeconds);
                    }

                    // The body can only turn the global flag on, never off.
                    if (root.TryGetProperty("global", out var globalElement) && globalElement.ValueKind == JsonValueKind.True)
                    {
                        isGlobal = true;
                    }
                }
                catch (JsonException)
                {
                    // Ignore non-JSON rate limit responses and rely on headers.
                }
            }

            // A positive wait is padded by 250 ms; a missing, zero or negative one becomes 1
            // second. For example, retry_after 0.5 gives 750 ms.
            var effectiveRetryAfter = retryAfter is { } wait && wait > TimeSpan.Zero
                ? wait + TimeSpan.FromMilliseconds(250)
                : TimeSpan.FromSeconds(1);

            return (effectiveRetryAfter, isGlobal);
        }

        /// <summary>
        ///     Tracks global Discord retry-after so all webhook requests pause together.
        /// </summary>
        private void SetGlobalRetryAfter(TimeSpan retryAfter)
        {
            // Only ever extends the deadline. For example, with an existing deadline 10 seconds
            // away, a new 3-second global limit leaves it unchanged.
            var candidate = DateTimeOffset.UtcNow + retryAfter;
            lock (_globalRetryLock)
            {
                if (candidate > _globalRetryAfter)
                {
                    _globalRetryAfter = candidate;
                }
            }
        }

        /// <summary>
        ///     Clamps delay to avoid excessive waits while still honoring short retry windows.
        /// </summary>
        private static TimeSpan ClampDelay(TimeSpan delay)
        {
            // Past deadlines give zero; anything over 30 seconds is cut to 30.
            if (delay < TimeSpan.Zero)
            {
                return TimeSpan.Zero;
            }

            return delay <= MaxRateLimitWait ? delay : MaxRateLimitWait;
        }

        /// <summary>
        ///     Reads a header value and returns false when missing.
        /// </summary>
        private static bool TryGetHeaderValue(HttpResponseHeaders headers, string name, out string value)
        {
            // Only the first value counts, and an empty value is treated the same as a missing
            // header.
            if (headers.TryGetValues(name, out var values))
            {
                value = values.FirstOrDefault() ?? string.Empty;
                return !string.IsNullOrEmpty(value);
            }

            value = string.Empty;
            return false;
        }

        /// <summary>
        /// True when the same rendered payload was already sent to this webhook within the
        /// flood-suppression window. Suppressed duplicates are counted so the next successful
        /// send can report exactly how many were collapsed.
        /// </summary>
        private bool ShouldSuppressFlood(string fingerprint)
        {
            // Pruning runs here, at most once per prune interval, before the lookup.
            PruneFloodStatesIfDue();

            var now = DateTimeOffset.UtcNow;
            // The window is strict and measured from the last accepted send. For example, a send
            // at 0 s suppresses a duplicate at 59 s but not one at 60 s.
            if (_recentSends.TryGetValue(fingerprint, out var state) && now - state.LastSentAt < FloodSuppressionWindow)
            {
                // Atomic because concurrent sends of the same message can hit the same state
                // entry.
                Interlocked.Increment(ref state.SuppressedSinceLastSend);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Records a successful delivery and returns how many duplicates were suppressed since the
        /// previous one. Only ever called after Discord accepted the payload, so a failed or
        /// rate-limited attempt never resets the suppression window.
        /// </summary>
        private int MarkFloodSent(string fingerprint)
        {
            // The first accepted send of a fingerprint creates its entry. Exchange returns the
            // pending count and resets it in one step.
            var state = _recentSends.GetOrAdd(fingerprint, _ => new FloodState());
            var suppressed = Interlocked.Exchange(ref state.SuppressedSinceLastSend, 0);
            // The window restarts only on accepted deliveries. For example, a message repeated
            // every 30 s sends at 0 s, is suppressed at 30 s, and sends again at 60 s.
            state.LastSentAt = DateTimeOffset.UtcNow;
            return suppressed;
        }

        /// <summary>
        /// Drops idle fingerprints so the dictionary stays bounded across long-running instances.
        /// </summary>
        private void PruneFloodStatesIfDue()
        {
            var now = DateTimeOffset.UtcNow;
            if (now - _lastFloodPrune < FloodPruneInterval)
            {
                return;
            }

            // The timestamp is updated before sweeping, so overlapping callers usually skip a
            // second sweep.
            _lastFloodPrune = now;
            // Enumerating a ConcurrentDictionary tolerates removals and concurrent writes during
            // the loop.
            foreach (var entry in _recentSends)
            {
                // Entries idle longer than the suppression window can no longer suppress anything.
                // Any suppressed count they still hold is removed along with them.
                if (now - entry.Value.LastSentAt > FloodSuppressionWindow)
                {
                    _recentSends.TryRemove(entry.Key, out _);
                }
            }
        }

        /// <summary>
        /// Fingerprint of the rendered message. Timestamps are stripped first so only content
        /// that would read to a user as "the same message posted twice" is collapsed.
        /// </summary>
        private static string ComputeFloodFingerprint(string webhookUrl, string jsonPayload)
        {
            string normalized;
            try
            {
                // The payload is re-parsed so that timestamps at any depth can be removed before
                // hashing.
                var node = JsonNode.Parse(jsonPayload);
                StripVolatileFields(node);
                normalized = node?.ToJsonString() ?? jsonPayload;
            }
            catch (JsonException)
            {
                // Payload failed to round-trip through System.Text.Json; fingerprint the raw text.
                normalized = jsonPayload;
            }

            // The URL is joined to the payload with a newline before hashing, so identical
            // messages to different webhooks get different fingerprints. The result is 64
            // uppercase hex characters.
            var digest = SHA256.HashData(Encoding.UTF8.GetBytes(webhookUrl + "\n" + normalized));
            return Convert.ToHexString(digest);
        }

        /// <summary>
        /// Recursively removes every property named exactly "timestamp" from objects at any depth,
        /// then descends into the remaining values and array elements.
        /// </summary>
        private static void StripVolatileFields(JsonNode? node)
        {
            switch (node)
            {
                case JsonObject obj:
                    // Removal happens before enumerating the object, so the collection is not
                    // modified during the loop.
                    obj.Remove("timestamp");
                    foreach (var child in obj)
                    {
                        StripVolatileFields(child.Value);
                    }
                    break;
                case JsonArray array:
                    foreach (var child in array)
                    {
                        StripVolatileFields(child);
                    }
                    break;
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>Attaches a Marginalia footer derived from the supplied source label.</summary>
        private static object Footer(string source) => new
        {
            text = $"Marginalia · {source}"
        };

        /// <summary>
        /// Joins formatted lines into a body bounded by the 20-line and 3500-character limits,
        /// followed by a count of whatever was left out.
        /// </summary>
        private static string BuildDigestDescription<T>(IReadOnlyList<T> items, Func<T, string> formatLine)
        {
            // Only the first 20 items are ever formatted.
            var previewItems = items.Take(MaxDigestPreviewItems).ToList();
            var builder = new StringBuilder();
            // Starts at the full count and drops by one per written line, so it ends as the number
            // of items not shown. For example, 25 short items give 20 lines and "...and 5 more.".
            var omittedCount = items.Count;

            foreach (var item in previewItems)
            {
                var line = formatLine(item);
                // The separator counts toward the length limit. Environment.NewLine is "\r\n" on
                // Windows and "\n" elsewhere.
                var candidate = builder.Length == 0 ? line : Environment.NewLine + line;

                // Stops at the first line that does not fit, even if later, shorter lines would
                // have fit.
                if (builder.Length + candidate.Length > MaxDigestDescriptionLength)
                {
                    break;
                }

                builder.Append(candidate);
                omittedCount--;
            }

            // Reached only when the very first line alone exceeds 3500 characters; the body is
            // then just a count.
            if (builder.Length == 0)
            {
                return items.Count.ToString(CultureInfo.InvariantCulture) + " item(s) included in this digest.";
            }

            if (omittedCount > 0)
            {
                // The closing count line is added after the length check, so the final text can
                // run a little past 3500 characters.
                builder.AppendLine();
                builder.Append($"...and {omittedCount.ToString(CultureInfo.InvariantCulture)} more.");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Trims the value, turns underscores and hyphens into spaces and title-cases the result;
        /// for example, "ON_HIATUS" becomes "On Hiatus". Blank input gives null.
        /// </summary>
        private static string? FormatMetadataLabel(string? rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return null;
            }

            var normalized = rawValue.Trim().Replace('_', ' ').Replace('-', ' ');
            // Lowercasing first matters because ToTitleCase leaves words that are entirely upper
            // case unchanged.
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(normalized.ToLowerInvariant());
        }

        #endregion

        /// <summary>
        /// DisplayName appears escaped in the message content and raw in the embed author.
        /// DiscordUserId drives the mention, and ProfileUrl links the author name.
        /// </summary>
        public sealed record PublicAchievementReader(string DisplayName, string? DiscordUserId, string? ProfileUrl);

        /// <summary>
        /// Fields with a blank Name or Value are dropped before sending; Inline defaults to true.
        /// </summary>
        public sealed record ServerMessageField(string Name, string Value, bool Inline = true);
    }
}
