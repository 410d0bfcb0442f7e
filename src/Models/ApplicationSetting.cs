namespace KavitaDiscordWeb.Models;

// Web mirror of the bot's ApplicationSetting. Field shape and constants must
// stay in sync with KavitaDiscordBot.Database.ApplicationSetting.
public class ApplicationSetting
{
    // ─── Known keys ──────────────────────────────────────────────────────────
    //
    // String constants live on the web's mirror so WebAppSettingsService can
    // pull values from the shared `ApplicationSettings` table. Must stay in
    // sync with the constants on KavitaDiscordBot.Database.ApplicationSetting.

    public const string AppBaseUrlKey = "app_base_url";
    /// <summary>
    /// Key strings are the row identifiers in the shared table. Changing one here without the bot's
    /// copy puts the two sides on different rows, and values already stored stay under the old
    /// string.
    /// </summary>
    public const string KavitaBaseUrlKey = "kavita_base_url";

    // Service paths. Written by the bot at startup so the web picks the same
    // files up.
    public const string KavitaDatabasePathKey = "kavita_database_path";
    public const string MangaBakaSeriesDatabasePathKey = "mangabaka_series_database_path";
    /// <summary>
    /// Timestamps are stored as text in Value like every setting here, so each reader parses the
    /// string itself.
    /// </summary>
    public const string MangaBakaSeriesDatabaseDownloadedAtKey = "mangabaka_series_database_downloaded_at";
    public const string MangaBakaSeriesDatabaseLastCheckedAtKey = "mangabaka_series_database_last_checked_at";
    // Random integer (0..DefaultMangaBakaRefreshJitterMinutes) assigned on
    // first read and persisted. Adds a per-install offset to the daily
    // MangaBaka refresh so a fleet of self-hosters doesn't pile onto
    // MangaBaka's servers at the same minute.
    public const string MangaBakaSeriesDatabaseRefreshJitterMinutesKey = "mangabaka_series_database_refresh_jitter_minutes";
    public const int DefaultMangaBakaRefreshJitterMinutes = 60;
    public const string MangaBakaSeriesDatabaseChecksumKey = "mangabaka_series_database_checksum";
    /// <summary>
    /// This is a separate row from MangaBakaEnabledKey below, so one flag can be on while the other
    /// is off.
    /// </summary>
    public const string MangaBakaAutomaticDownloadsEnabledKey = "mangabaka_automatic_downloads_enabled";
    public const string MangaBakaPreferredTitleLanguagesKey = "mangabaka_preferred_title_languages";
    // Monotonic count of manual "Download MangaBaka Database Now" presses.
    public const string MangaBakaManualDownloadPressCountKey = "mangabaka_manual_download_press_count";
    // Monotonic count of daily automatic MangaBaka downloads, persisted beside
    // the manual press counter.
    public const string MangaBakaAutomaticDownloadCountKey = "mangabaka_automatic_download_count";
    public const string MangaBakaEnabledKey = "mangabaka_enabled";

    // Comics.org service paths.
    public const string ComicsOrgSeriesDatabasePathKey = "comicsorg_series_database_path";
    public const string ComicsOrgSeriesDatabaseLastCheckedAtKey = "comicsorg_series_database_last_checked_at";

    // Language code that narrows Comics.org record lookups.
    public const string ComicsOrgMatchLanguageKey = "comicsorg_match_language";
    public const string DefaultComicsOrgMatchLanguage = "en";

    // ComicVine dump service paths.
    public const string CvDumpDatabasePathKey = "cvdump_database_path";
    public const string CvDumpDatabaseLastCheckedAtKey = "cvdump_database_last_checked_at";

    // Cron keys.
    public const string AchievementUserUpdateCronKey = "cron_achievement_user_update";
    /// <summary>
    /// Every cron override key carries the cron_ prefix, including DiscoverCacheRefreshCronKey
    /// further down. New job keys should keep the same form.
    /// </summary>
    public const string ServerAchievementUpdateCronKey = "cron_server_achievement_update";
    public const string SeriesUpdateCheckCronKey = "cron_series_update_check";
    public const string SeriesMetadataCacheRefreshCronKey = "cron_series_metadata_cache_refresh";
    public const string CvDumpMatchCronKey = "cron_cvdump_match";
    public const string LibraryInventoryScanCronKey = "cron_library_inventory_scan";
    public const string LibraryIngestScanCronKey = "cron_library_ingest_scan";
    public const string LibraryIngestImportCronKey = "cron_library_ingest_import";
    public const string DatabaseBackupCronKey = "cron_database_backup";
    public const string UpdateNotificationCheckCronKey = "cron_update_notification_check";

    // Server-local timezone (any TimeZoneInfo.Id on the host machine) used for
    // the website's wall-clock rendering of *AtUtc columns.
    public const string ServerTimeZoneKey = "server_time_zone";

    // Auto-import-after-scan toggle for the ingest pipeline. When on, every
    // successful library-ingest-scan tick is followed by a forced run of
    // the importer cron so files that just settled get claimed into Kavita
    // folders without waiting out the import cron's interval.
    public const string LibraryIngestAutoImportAfterScanKey = "library_ingest_auto_import_after_scan";

    // Preserve-original-filename toggle. When on, the importer keeps the
    // source filename (after extension normalisation, sanitisation, and
    // collision suffixing) instead of applying the series-prefixed
    // display convention.
    public const string LibraryIngestPreserveOriginalFilenameKey = "library_ingest_preserve_original_filename";

    // Configurable ingest temp work path. NULL/empty falls back to the
    // container default.
    public const string LibraryIngestTempWorkPathKey = "library_ingest_temp_work_path";

    // RAR/CBR→CBZ conversion preferences. Quality and minimum-savings are
    // operator-tunable per-deployment.
    public const string LibraryIngestConversionQualityKey = "library_ingest_conversion_quality";
    public const string LibraryIngestConversionMinSavingsPctKey = "library_ingest_conversion_min_savings_pct";

    // Folder-jitter detection threshold: how many successive scans a
    // destination folder must be observed jittery before the classifier
    // promotes it to its canonical name.
    public const string LibraryIngestFolderJitterThresholdKey = "library_ingest_folder_jitter_threshold";
    /// <summary>
    /// With the default of 3, a folder seen jittery on two successive scans keeps its name. It is
    /// promoted to its canonical name only on the third.
    /// </summary>
    public const int DefaultLibraryIngestFolderJitterThreshold = 3;

    // Last timestamp the MangaBaka series-metadata cache was fully refreshed.
    public const string MangaBakaSeriesMetadataCacheLastRefreshedAtKey = "mangabaka_series_metadata_cache_last_refreshed_at";

    // Bookmark sharing. A member can carry at most this many live public
    // bookmark links at once. 0 switches sharing off entirely; -1 lifts the cap.
    public const string BookmarkShareCapKey = "bookmark_share_cap";
    /// <summary>
    /// With the default 10, a member already holding 10 live links cannot mint an eleventh. Because
    /// -1 means no cap, a plain count &lt; cap test would refuse everything, so -1 has to be
    /// checked before comparing. 0 has to be treated as sharing being off, not as a limit of zero.
    /// </summary>
    public const int DefaultBookmarkShareCap = 10;

    // Bookmark notes. Optional per-user per-bookmark markdown note, shown on
    // the website only.
    public const string BookmarkNotesEnabledKey = "bookmark_notes_enabled";

    // Library-ingest pipeline master switch. Gates both the scan and the
    // import. Off = the pipeline is dormant everywhere; files already in the
    // temp directory stay there, untouched, until it's switched back on.
    public const string LibraryIngestEnabledKey = "library_ingest_enabled";

    // Container log retention in days. Log files older than this many days
    // are deleted.
    public const string LogRetentionDaysKey = "log_retention_days";
    /// <summary>
    /// With the default 15, a log file 16 days old is deleted and one 14 days old is kept.
    /// </summary>
    public const int DefaultLogRetentionDays = 15;

    // Minimum log level written to the log. One of Serilog's level names
    // (Verbose / Debug / Information / Warning / Error / Fatal), stored verbatim.
    public const string LogLevelKey = "log_level";

    // Per-statement SQL logging on top of LogLevelKey. Default off — the
    // log-volume cost is real.
    public const string LogSqlStatementsEnabledKey = "log_sql_statements_enabled";

    // Backup of the application SQLite database.
    public const string DatabaseBackupEnabledKey = "database_backup_enabled";
    public const string DatabaseBackupPathKey = "database_backup_path";
    public const string DatabaseBackupRetentionCountKey = "database_backup_retention_count";
    /// <summary>
    /// The Min and Max constants bound the retention count to 1..90 inclusive, and the default 7
    /// sits inside that range. The floor of 1 keeps at least one backup wherever the bounds are
    /// applied.
    /// </summary>
    public const int DefaultDatabaseBackupRetentionCount = 7;
    public const int MinDatabaseBackupRetentionCount = 1;
    public const int MaxDatabaseBackupRetentionCount = 90;

    // Last-run status written by the bot's DatabaseBackupService, surfaced read-only on
    // the admin Backup page so a failed/overdue bot-side run doesn't sit invisible behind
    // a nominal "Enabled" toggle.
    public const string DatabaseBackupLastRunAtKey = "database_backup_last_run_at";
    /// <summary>
    /// Read LastOk together with LastRunAt. A recent run stamp whose status is not "true" is a
    /// failed run, and an old stamp is an overdue run.
    /// </summary>
    public const string DatabaseBackupLastOkKey = "database_backup_last_ok";
    public const string DatabaseBackupLastMessageKey = "database_backup_last_message";

    // First-run setup wizard stamps.
    // Stamped on the first visit of the setup wizard. NULL/missing on a fresh install.
    public const string SetupWizardSeenAtKey = "setup_wizard_seen_at";

    // Set when the setup wizard completes.
    public const string SetupWizardCompletedAtKey = "setup_wizard_completed_at";

    // /discover master switch.
    public const string DiscoverEnabledKey = "discover_enabled";

    // How many recently read series the discover shelf uses as taste seeds.
    public const string DiscoverSeedCountKey = "discover_seed_count";
    /// <summary>
    /// With the defaults, the shelf takes 8 seeds: the 3 most recent plus 5 shuffled from the rest
    /// of an 80-deep pool.
    /// </summary>
    public const int DefaultDiscoverSeedCount = 8;

    // Hard ceiling on the number of taste seeds. Bounds the downstream
    // MangaBaka traffic.
    public const string DiscoverSeedMaxCountKey = "discover_seed_max_count";
    /// <summary>
    /// The 16 ceiling caps a configured seed count. A value of 20 still yields at most 16 seeds,
    /// and so at most 16 seeds' worth of MangaBaka lookups.
    /// </summary>
    public const int DefaultDiscoverSeedMaxCount = 16;

    // How far down the recency-ordered read/rated pool the seed pick digs.
    public const string DiscoverSeedPoolSizeKey = "discover_seed_pool_size";
    public const int DefaultDiscoverSeedPoolSize = 80;

    // Of the seeds returned, how many must be from the most recently
    // read/rated series. The remainder is a shuffled sample of the wider pool.
    public const string DiscoverSeedRecentCountKey = "discover_seed_recent_count";
    /// <summary>
    /// The defaults nest as 3 recent ≤ 8 seeds ≤ 16 ceiling ≤ 80 pool. A recent count above the
    /// seed count leaves no room for the shuffled sample.
    /// </summary>
    public const int DefaultDiscoverSeedRecentCount = 3;

    // How long fetched popularity results are kept, in hours.
    public const string DiscoverPopularityTtlHoursKey = "discover_popularity_ttl_hours";
    public const int DefaultDiscoverPopularityTtlHours = 24;

    // Max popular results per fetch.
    public const string DiscoverPopularityFetchLimitKey = "discover_popularity_fetch_limit";
    public const int DefaultDiscoverPopularityFetchLimit = 100;

    // /discover's "Highest Rated" shelf floor, as a percentage.
    public const string DiscoverHighestRatedFloorKey = "discover_highest_rated_floor";
    public const int DefaultDiscoverHighestRatedFloor = 70;

    // How long a fetched related-series snapshot is served before it is
    // refetched, in hours.
    public const string DiscoverReadersAlsoLikeTtlHoursKey = "discover_readers_also_like_ttl_hours";
    /// <summary>
    /// 168 hours is seven days, against 24 hours for popularity results.
    /// </summary>
    public const int DefaultDiscoverReadersAlsoLikeTtlHours = 168;

    /// <summary>
    /// Minutes the nightly discover cache refresh works before stopping.
    /// Progress is durable: the next night resumes where the last run stopped.
    /// </summary>
    public const string DiscoverCacheRefreshBudgetMinutesKey = "discover_cache_refresh_budget_minutes";
    public const int DefaultDiscoverCacheRefreshBudgetMinutes = 8;

    // Cron override for the discover cache refresh.
    public const string DiscoverCacheRefreshCronKey = "cron_discover_cache_refresh";

    // ── Scan settle window ──────────────────────────────────────────────────
    //
    // Minutes a file must stay unchanged before the ingest pipeline treats it
    // as eligible. Lives in the shared table so separate web/bot processes
    // both pick up a change.
    public const string ScanSettleWindowMinutesKey = "scan_settle_window_minutes";

    // Default for a brand-new install: 15 min.
    public const int DefaultScanSettleWindowMinutes = 15;

    // Quick-burst window. A snapshot whose file count is at or under
    // ScanSettleQuickBurstMaxFiles settles on this shorter timer; bigger
    // snapshots settle on the full scan_settle_window_minutes window.
    public const int DefaultScanSettleQuickWindowMinutes = 5;

    // File-count cap for the quick-burst window. Snapshots with more
    // files skip the quick path and settle on the default window.
    public const int ScanSettleQuickBurstMaxFiles = 50;

    /// <summary>
    /// The window range is 1..240 minutes, and 240 is four hours. With the defaults, a 50-file
    /// snapshot settles after 5 unchanged minutes, while a 51-file one waits the full 15.
    /// </summary>
    public const int MinScanSettleWindowMinutes = 1;
    public const int MaxScanSettleWindowMinutes = 240;

    // ── Update notifier (UpdateNotificationService) ───────────────────────────

    // Notify mode for new-release notifications:
    //   "off"               — never notify
    //   "desired" (default) — notify about releases above the muted-through version
    //   "all"               — notify about every newer release
    // Stored as plain text.
    public const string UpdateNotifyModeKey = "update_notify_mode";

    // Highest release tag acknowledged via the updates page. Releases at or
    // below this tag are muted in "desired" mode. NULL until first stamped.
    public const string UpdateMutedThroughVersionKey = "update_muted_through_version";

    // Major version used for muting older-major releases. NULL until first stamped.
    public const string UpdateMutedMajorKey = "update_muted_major";

    // Per-startup random delay (in minutes, uniform on [0, N]) applied before
    // kicking the periodic update-notification check, so the fleet doesn't
    // all phone api.github.com at once. 0 disables. Applies on next boot.
    public const string UpdateCheckJitterMinutesKey = "update_check_jitter_minutes";
    /// <summary>
    /// This is the ceiling for the configured jitter N. With N = 10, the first check waits a random
    /// 0 to 10 minutes after boot.
    /// </summary>
    public const int UpdateCheckJitterMaxMinutes = 10;

    // Cached latest-known release fields, so the bell can render a "new
    // version available" nudge without firing a notification.
    //
    // Stored as TEXT: tag/notes-url are short strings, markdown can run
    // 10s of KB, security is "0"/"1", last-checked-at is ISO-8601, last-
    // check-ok is "true"/"false".
    public const string UpdateLatestKnownVersionKey = "update_latest_known_version";
    public const string UpdateLatestKnownNotesUrlKey = "update_latest_known_notes_url";
    public const string UpdateLatestKnownNotesMarkdownKey = "update_latest_known_notes_markdown";
    /// <summary>
    /// Security is stored as "0"/"1", while the last-check-ok flag below is "true"/"false". The two
    /// are parsed differently, so a writer must keep each one's own encoding.
    /// </summary>
    public const string UpdateLatestKnownSecurityKey = "update_latest_known_security";
    public const string UpdateLatestKnownPublishedAtKey = "update_latest_known_published_at";
    /// <summary>
    /// This is ISO-8601 text, so a reader has to parse it back into a date.
    /// </summary>
    public const string UpdateLastCheckedAtKey = "update_last_checked_at";
    public const string UpdateLastCheckOkKey = "update_last_check_ok";
    // Highest release tag that has been sent to admins.
    public const string UpdateLastNotifiedVersionKey = "update_last_notified_version";

    // ── OIDC login ───────────────────────────────────────────────────────────
    //
    // Consumed by the main site's OIDC sign-in path only. Off by default, so
    // nothing changes until an administrator turns it on. Stored as TEXT,
    // same as every other booleanish value in this table (compared against
    // "true").

    /// <summary>Whether the "Sign in with OIDC" button appears. Default off.</summary>
    public const string OidcEnabledKey = "oidc_enabled";

    /// <summary>OIDC authority / issuer base URL (e.g. https://sso.example.com/realms/kavita).</summary>
    public const string OidcAuthorityKey = "oidc_authority";

    /// <summary>OIDC client id.</summary>
    public const string OidcClientIdKey = "oidc_client_id";

    /// <summary>OIDC client secret.</summary>
    public const string OidcClientSecretKey = "oidc_client_secret";

    /// <summary>Button label (e.g. "Authentik").</summary>
    public const string OidcProviderNameKey = "oidc_provider_name";

    /// <summary>Fallback label when oidc_provider_name is empty.</summary>
    public const string DefaultOidcProviderName = "single sign-on";

    /// <summary>Optional extra scopes, space separated.</summary>
    public const string OidcAdditionalScopesKey = "oidc_additional_scopes";

    /// <summary>Allow matching an existing email-confirmed local account after
    /// OIDC sign-in when the username is unavailable. Default off.</summary>
    public const string OidcAllowEmailMatchKey = "oidc_allow_email_match";

    /// <summary>Require the provider's email_verified claim before honoring an
    /// email. Default off. Only meaningful with oidc_allow_email_match on.</summary>
    public const string OidcRequireVerifiedEmailKey = "oidc_require_verified_email";

    // ── Fields ───────────────────────────────────────────────────────────────

    public int Id { get; set; }
    public string Key { get; set; } = string.Empty;
    /// <summary>
    /// Every setting is stored as text. Booleans are compared against "true", numbers and
    /// timestamps are parsed by the reader, and null or empty is how an unset path falls back.
    /// </summary>
    public string? Value { get; set; }
    public int? UpdatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Unlike CreatedAt this is nullable, so a row may carry no update stamp.
    /// </summary>
    public DateTime? UpdatedAt { get; set; }
}
