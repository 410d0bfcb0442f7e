/*
 * Maps the application's own tables for EF Core: each DbSet exposes one entity, and
 * OnModelCreating adds unique and lookup indexes, cascade-delete relationships, one table-name
 * override and one non-Id primary key. Many of the rules are unique indexes, so SaveChanges fails
 * when a second row arrives for the same user, library, series, token or key. Code that writes
 * these tables therefore has to find and update the existing row rather than add another. Cascades
 * tie notification groups to their library links, scan summaries to their series items, path
 * mappings to inventory series and then to their sightings, and ingest folder mappings to their
 * ingest items.
 */
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Data
{
    /// <summary>
    /// The application's own SQLite database. Its schema comes from the migrations under
    /// Data/Migrations, applied at startup by <see cref="DbInitializer"/>.
    /// </summary>
    public class AppDbContext : DbContext
    {
        /// <summary>
        /// All configuration arrives through the options; the constructor only hands them to the
        /// base class, and the model below is the only thing this type adds.
        /// </summary>
        public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// EF Core fills these DbSet properties when the context is created, and default! only
        /// quiets nullable warnings. By convention each property name also becomes its table name
        /// unless OnModelCreating sets another, as it does for SeriesMetadataCache.
        /// </summary>
        public DbSet<ApplicationSetting> ApplicationSettings { get; set; } = default!;
        public DbSet<EventSubscription> EventSubscriptions { get; set; } = default!;
        public DbSet<NotificationSettings> NotificationSettings { get; set; } = default!;
        public DbSet<SeriesWatchlist> SeriesWatchlists { get; set; } = default!;
        public DbSet<UserProfile> UserProfiles { get; set; } = default!;
        public DbSet<UserLoginAccess> UserLoginAccesses { get; set; } = default!;
        public DbSet<BookmarkShare> BookmarkShares { get; set; } = default!;
        public DbSet<UserAchievement> UserAchievements { get; set; } = default!;
        public DbSet<UserAchievementMetricState> UserAchievementMetricStates { get; set; } = default!;
        public DbSet<UserAchievementBackfillState> UserAchievementBackfillStates { get; set; } = default!;
        public DbSet<AchievementProcessingCheckpoint> AchievementProcessingCheckpoints { get; set; } = default!;
        public DbSet<AchievementMetricEpoch> AchievementMetricEpochs { get; set; } = default!;
        public DbSet<ServerAchievement> ServerAchievements { get; set; } = default!;
        public DbSet<ServerAchievementMetricState> ServerAchievementMetricStates { get; set; } = default!;
        public DbSet<SeriesMetadataCache> SeriesMetadataCache { get; set; } = default!;
        public DbSet<LibraryPathMapping> LibraryPathMappings { get; set; } = default!;
        public DbSet<SafeModeHiddenLibrary> SafeModeHiddenLibraries { get; set; } = default!;
        public DbSet<DiscoverSeriesProjection> DiscoverSeriesProjections { get; set; } = default!;
        public DbSet<DiscoverProjectionState> DiscoverProjectionStates { get; set; } = default!;
        public DbSet<NotificationGroup> NotificationGroups { get; set; } = default!;
        public DbSet<LibraryNotificationGroup> LibraryNotificationGroups { get; set; } = default!;
        public DbSet<UserLibraryNotificationBaseline> UserLibraryNotificationBaselines { get; set; } = default!;
        public DbSet<LibraryScanSettleMark> LibraryScanSettleMarks { get; set; } = default!;
        public DbSet<ScanSummary> ScanSummaries { get; set; } = default!;
        public DbSet<ScanSummarySeriesItem> ScanSummarySeriesItems { get; set; } = default!;
        public DbSet<LibraryInventoryScanRun> LibraryInventoryScanRuns { get; set; } = default!;
        public DbSet<LibraryInventorySeries> LibraryInventorySeries { get; set; } = default!;
        public DbSet<LibraryInventorySighting> LibraryInventorySightings { get; set; } = default!;
        public DbSet<LibraryIngestFolderMapping> LibraryIngestFolderMappings { get; set; } = default!;
        public DbSet<LibraryIngestScanRun> LibraryIngestScanRuns { get; set; } = default!;
        public DbSet<LibraryIngestItem> LibraryIngestItems { get; set; } = default!;
        public DbSet<LibraryIngestTitleAlias> LibraryIngestTitleAliases { get; set; } = default!;
        public DbSet<LibraryIngestImportRun> LibraryIngestImportRuns { get; set; } = default!;
        public DbSet<LibraryIngestProcessingRecord> LibraryIngestProcessingRecords { get; set; } = default!;
        public DbSet<LibraryIngestFolderSeriesMap> LibraryIngestFolderSeriesMaps { get; set; } = default!;
        public DbSet<LibraryIngestSeriesSkipRule> LibraryIngestSeriesSkipRules { get; set; } = default!;
        public DbSet<DiscoverPopularitySnapshot> DiscoverPopularitySnapshots { get; set; } = default!;
        public DbSet<SeriesTagCatalogEntry> SeriesTagCatalogEntries { get; set; } = default!;
        public DbSet<SeriesTagProjection> SeriesTagProjections { get; set; } = default!;
        public DbSet<MangaBakaReadersAlsoLikeCache> MangaBakaReadersAlsoLikeCaches { get; set; } = default!;
        public DbSet<BookmarkNote> BookmarkNotes { get; set; } = default!;
        public DbSet<UserBookmarkShareSetting> UserBookmarkShareSettings { get; set; } = default!;
        public DbSet<LibraryProviderSelection> LibraryProviderSelections { get; set; } = default!;
        public DbSet<CvDumpSeriesMatch> CvDumpSeriesMatches { get; set; } = default!;
        public DbSet<CvDumpSeriesOverride> CvDumpSeriesOverrides { get; set; } = default!;
        public DbSet<SeriesComicsOrgOverride> SeriesComicsOrgOverrides { get; set; } = default!;
        public DbSet<SeriesMangaBakaOverride> SeriesMangaBakaOverrides { get; set; } = default!;
        public DbSet<BackgroundJobExecutionState> BackgroundJobExecutionStates { get; set; } = default!;
        public DbSet<UserAchievementEvaluationState> UserAchievementEvaluationStates { get; set; } = default!;

        /// <summary>
        /// EF Core builds the model from this method once per context type and caches it, so a
        /// change here reaches the database only through a migration that matches it.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Called first so that any configuration from the base class is in place before the
            // rules below.
            base.OnModelCreating(modelBuilder);

            // A second row with the same Key is rejected, so each setting key holds one value and
            // a lookup by key returns at most one row.
            modelBuilder.Entity<ApplicationSetting>().HasIndex(e => e.Key).IsUnique();

            // The navigations point at Kavita's users, which live in the other database.
            modelBuilder.Entity<EventSubscription>().Ignore(e => e.User);
            // Without these Ignore calls EF Core would discover the User type through the
            // navigation and map it as an entity of this context, giving it a table and a foreign
            // key here.
            modelBuilder.Entity<SeriesWatchlist>().Ignore(e => e.User);

            // One settings row per user. UserId carries no foreign key, so nothing here checks
            // that the user exists.
            modelBuilder.Entity<NotificationSettings>().HasIndex(e => e.UserId).IsUnique();

            modelBuilder.Entity<UserProfile>(entity =>
            {
                entity.HasIndex(e => e.UserId).IsUnique();
                // PublicProfileSlug is nullable in the schema, and SQLite treats NULLs as distinct
                // in a unique index. Two profiles with a NULL slug both save, but two with the
                // slug "abc" fail.
                entity.HasIndex(e => e.PublicProfileSlug).IsUnique();
            });

            // One login-access row per user.
            modelBuilder.Entity<UserLoginAccess>().HasIndex(e => e.UserId).IsUnique();

            modelBuilder.Entity<BookmarkShare>(entity =>
            {
                // A bookmark has at most one share row.
                entity.HasIndex(e => e.BookmarkId).IsUnique();
                // Each token maps back to a single share, so a token lookup identifies one
                // bookmark.
                entity.HasIndex(e => e.ShareToken).IsUnique();
                // Not unique, so a user can own many shares; the index lets them be listed by user
                // without a full scan.
                entity.HasIndex(e => e.UserId);
            });

            // A user can hold each AchievementKey once: (user 5, key X) saves, a second (5, X)
            // fails, and (6, X) saves.
            modelBuilder.Entity<UserAchievement>().HasIndex(e => new { e.UserId, e.AchievementKey }).IsUnique();
            // One running-value row per user and metric type.
            modelBuilder.Entity<UserAchievementMetricState>().HasIndex(e => new { e.UserId, e.MetricType }).IsUnique();
            modelBuilder.Entity<UserAchievementBackfillState>().HasIndex(e => e.UserId).IsUnique();
            // One epoch start per (Scope, MetricType) pair.
            modelBuilder.Entity<AchievementMetricEpoch>().HasIndex(e => new { e.Scope, e.MetricType }).IsUnique();
            // Server-wide rows have no user column, so the key alone must be unique.
            modelBuilder.Entity<ServerAchievement>().HasIndex(e => e.AchievementKey).IsUnique();
            modelBuilder.Entity<ServerAchievementMetricState>().HasIndex(e => e.MetricType).IsUnique();

            modelBuilder.Entity<SeriesMetadataCache>(entity =>
            {
                // Without this the table would be named SeriesMetadataCache after the DbSet
                // property; this pins it to the plural name.
                entity.ToTable("SeriesMetadataCaches");
                // One cache row per series.
                entity.HasIndex(e => e.SeriesId).IsUnique();
                // Not unique, and DatabaseVersion leads, so the index serves filters on
                // DatabaseVersion alone or on both columns, but not on HasMatch alone.
                entity.HasIndex(e => new { e.DatabaseVersion, e.HasMatch });
            });

            modelBuilder.Entity<LibraryPathMapping>(entity =>
            {
                // One path mapping per library; the two indexes that follow are plain lookup
                // indexes.
                entity.HasIndex(e => e.LibraryId).IsUnique();
                entity.HasIndex(e => e.SelectedFolderPathId);
                entity.HasIndex(e => e.IsEnabled);
            });
            // A user can hide a given library once.
            modelBuilder.Entity<SafeModeHiddenLibrary>().HasIndex(e => new { e.UserId, e.LibraryId }).IsUnique();

            modelBuilder.Entity<LibraryNotificationGroup>(entity =>
            {
                // Each library belongs to at most one notification group.
                entity.HasIndex(e => e.LibraryId).IsUnique();
                // Deleting a group removes its library link rows through the cascade; only the
                // link rows are deleted.
                entity.HasOne(e => e.NotificationGroup).WithMany(g => g.Libraries)
                    .HasForeignKey(e => e.NotificationGroupId).OnDelete(DeleteBehavior.Cascade);
            });
            // One baseline per user and library pair.
            modelBuilder.Entity<UserLibraryNotificationBaseline>().HasIndex(e => new { e.UserId, e.LibraryId }).IsUnique();
            // One settle mark per library.
            modelBuilder.Entity<LibraryScanSettleMark>().HasIndex(e => e.LibraryId).IsUnique();
            modelBuilder.Entity<ScanSummary>(entity =>
            {
                // Each token resolves to a single summary.
                entity.HasIndex(e => e.Token).IsUnique();
                // UserId leads, so this serves listing one user's summaries in GeneratedAtUtc
                // order.
                entity.HasIndex(e => new { e.UserId, e.GeneratedAtUtc });
                entity.HasIndex(e => e.NotificationGroupId);
            });
            modelBuilder.Entity<ScanSummarySeriesItem>(entity =>
            {
                // Makes the LibraryName column nullable whatever the property's nullability, so an
                // item can be saved without a library name.
                entity.Property(e => e.LibraryName).IsRequired(false);
                // Deleting a summary deletes all of its series items.
                entity.HasOne(e => e.ScanSummary).WithMany(s => s.SeriesItems)
                    .HasForeignKey(e => e.ScanSummaryId).OnDelete(DeleteBehavior.Cascade);
                entity.HasIndex(e => e.ScanSummaryId);
                // Not unique, so the database does not stop the same series from appearing twice
                // in one summary.
                entity.HasIndex(e => new { e.ScanSummaryId, e.SeriesId });
            });
            // Library ingest and inventory.
            modelBuilder.Entity<LibraryInventoryScanRun>().HasIndex(e => new { e.Status, e.StartedAtUtc });
            modelBuilder.Entity<LibraryInventorySeries>(entity =>
            {
                // WithMany() declares no collection on the mapping side. Deleting a path mapping
                // deletes its inventory series, and through the sighting cascade below it deletes
                // their sightings as well, so one delete can remove a whole subtree.
                entity.HasOne(e => e.LibraryPathMapping).WithMany().HasForeignKey(e => e.LibraryPathMappingId).OnDelete(DeleteBehavior.Cascade);
                // RelativePath is unique only within one mapping: the same relative path under two
                // different mappings is allowed.
                entity.HasIndex(e => new { e.LibraryPathMappingId, e.RelativePath }).IsUnique();
                // Serves fetching the active or inactive series of one mapping.
                entity.HasIndex(e => new { e.LibraryPathMappingId, e.IsActive });
                entity.HasIndex(e => e.KavitaSeriesId);
                entity.HasIndex(e => e.MangaBakaSeriesId);
                entity.HasIndex(e => e.HasManualMangaBakaOverride);
                entity.HasIndex(e => e.ManualMangaBakaSeriesId);
            });
            modelBuilder.Entity<LibraryInventorySighting>(entity =>
            {
                // Deleting an inventory series removes its sightings.
                entity.HasOne(e => e.LibraryInventorySeries).WithMany().HasForeignKey(e => e.LibraryInventorySeriesId).OnDelete(DeleteBehavior.Cascade);
                // Same rule as for series: a relative path appears once per inventory series.
                entity.HasIndex(e => new { e.LibraryInventorySeriesId, e.RelativePath }).IsUnique();
                entity.HasIndex(e => new { e.LibraryInventorySeriesId, e.IsActive });
            });
            modelBuilder.Entity<LibraryIngestFolderMapping>(entity =>
            {
                entity.HasIndex(e => e.LibraryId);
                entity.HasIndex(e => e.IsEnabled);
                // SourcePath is unique across all ingest mappings, so a folder can feed only one
                // mapping, while LibraryId is not unique and a library can have several mappings.
                entity.HasIndex(e => e.SourcePath).IsUnique();
            });
            // Status leads, so runs in a given status can be read in StartedAtUtc order.
            modelBuilder.Entity<LibraryIngestScanRun>().HasIndex(e => new { e.Status, e.StartedAtUtc });
            modelBuilder.Entity<LibraryIngestTitleAlias>(entity =>
            {
                // One alias per normalized title within a library.
                entity.HasIndex(e => new { e.LibraryId, e.NormalizedTitle }).IsUnique();
                entity.HasIndex(e => e.KavitaSeriesId);
            });
            modelBuilder.Entity<LibraryIngestItem>(entity =>
            {
                // Deleting an ingest folder mapping deletes its ingest items.
                entity.HasOne(e => e.LibraryIngestFolderMapping).WithMany().HasForeignKey(e => e.LibraryIngestFolderMappingId).OnDelete(DeleteBehavior.Cascade);
                // A relative path appears once per folder mapping.
                entity.HasIndex(e => new { e.LibraryIngestFolderMappingId, e.RelativePath }).IsUnique();
                // Serves listing one mapping's items by Status.
                entity.HasIndex(e => new { e.LibraryIngestFolderMappingId, e.Status });
                entity.HasIndex(e => e.MatchedKavitaSeriesId);
                entity.HasIndex(e => e.MangaBakaSeriesId);
                entity.HasIndex(e => e.NormalizedParsedTitle);
                entity.HasIndex(e => e.SourceFingerprint);
            });
            modelBuilder.Entity<LibraryIngestImportRun>().HasIndex(e => new { e.Status, e.StartedAtUtc });
            modelBuilder.Entity<LibraryIngestProcessingRecord>().HasIndex(e => e.ImportRunId);
            // One series map per top folder within a folder mapping.
            modelBuilder.Entity<LibraryIngestFolderSeriesMap>().HasIndex(e => new { e.LibraryIngestFolderMappingId, e.TopFolderPath }).IsUnique();
            // One skip rule per normalized title within a library.
            modelBuilder.Entity<LibraryIngestSeriesSkipRule>().HasIndex(e => new { e.LibraryId, e.NormalizedTitle }).IsUnique();

            // Reader pages: one projection row per (Kavita series, MangaBaka series) pair, one
            // popularity snapshot per (period, type), one catalog entry per tag slug.
            modelBuilder.Entity<DiscoverSeriesProjection>(entity =>
            {
                entity.HasIndex(e => new { e.KavitaSeriesId, e.MangaBakaSeriesId }).IsUnique();
                // The composite index above leads with KavitaSeriesId and cannot serve lookups by
                // MangaBakaSeriesId alone, so that column gets its own index.
                entity.HasIndex(e => e.MangaBakaSeriesId);
                entity.HasIndex(e => e.LibraryId);
            });
            // One snapshot per (PeriodKey, TypeKey) pair.
            modelBuilder.Entity<DiscoverPopularitySnapshot>().HasIndex(e => new { e.PeriodKey, e.TypeKey }).IsUnique();
            modelBuilder.Entity<SeriesTagCatalogEntry>().HasIndex(e => e.TagSlug).IsUnique();
            modelBuilder.Entity<SeriesTagProjection>(entity =>
            {
                // A tag slug is attached to a series once.
                entity.HasIndex(e => new { e.KavitaSeriesId, e.TagSlug }).IsUnique();
                // TagSlug leads, so this lists the series for a tag and can narrow them by
                // library.
                entity.HasIndex(e => new { e.TagSlug, e.LibraryId });
            });
            // One cached row per seed series id.
            modelBuilder.Entity<MangaBakaReadersAlsoLikeCache>().HasIndex(e => e.SeedMangaBakaSeriesId).IsUnique();
            modelBuilder.Entity<BookmarkNote>(entity =>
            {
                // One note per bookmark; UserId gets a plain index so one user's notes can be
                // listed.
                entity.HasIndex(e => e.BookmarkId).IsUnique();
                entity.HasIndex(e => e.UserId);
            });
            // One share setting row per user.
            modelBuilder.Entity<UserBookmarkShareSetting>().HasIndex(e => e.UserId).IsUnique();

            // One provider choice per library, one match and one override per series.
            modelBuilder.Entity<LibraryProviderSelection>().HasIndex(e => e.LibraryId).IsUnique();
            modelBuilder.Entity<CvDumpSeriesMatch>().HasIndex(e => e.KavitaSeriesId).IsUnique();
            modelBuilder.Entity<CvDumpSeriesOverride>().HasIndex(e => e.KavitaSeriesId).IsUnique();
            modelBuilder.Entity<SeriesComicsOrgOverride>().HasIndex(e => e.KavitaSeriesId).IsUnique();

            // Same one-row-per-series rule as the overrides above.
            modelBuilder.Entity<SeriesMangaBakaOverride>().HasIndex(e => e.KavitaSeriesId).IsUnique();
            // JobKey is the primary key in place of an Id column, so each job key has a single
            // state row and a lookup by key is a primary-key lookup.
            modelBuilder.Entity<BackgroundJobExecutionState>().HasKey(e => e.JobKey);

            // Achievements: one evaluation state per user.
            modelBuilder.Entity<UserAchievementEvaluationState>().HasIndex(e => e.UserId).IsUnique();
        }
    }
}
