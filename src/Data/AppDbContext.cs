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
        public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
        {
        }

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
        public DbSet<UserAchievementEvaluationState> UserAchievementEvaluationStates { get; set; } = default!;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<ApplicationSetting>().HasIndex(e => e.Key).IsUnique();

            // The navigations point at Kavita's users, which live in the other database.
            modelBuilder.Entity<EventSubscription>().Ignore(e => e.User);
            modelBuilder.Entity<SeriesWatchlist>().Ignore(e => e.User);

            modelBuilder.Entity<NotificationSettings>().HasIndex(e => e.UserId).IsUnique();

            modelBuilder.Entity<UserProfile>(entity =>
            {
                entity.HasIndex(e => e.UserId).IsUnique();
                entity.HasIndex(e => e.PublicProfileSlug).IsUnique();
            });

            modelBuilder.Entity<UserLoginAccess>().HasIndex(e => e.UserId).IsUnique();

            modelBuilder.Entity<BookmarkShare>(entity =>
            {
                entity.HasIndex(e => e.BookmarkId).IsUnique();
                entity.HasIndex(e => e.ShareToken).IsUnique();
                entity.HasIndex(e => e.UserId);
            });

            modelBuilder.Entity<UserAchievement>().HasIndex(e => new { e.UserId, e.AchievementKey }).IsUnique();
            modelBuilder.Entity<UserAchievementMetricState>().HasIndex(e => new { e.UserId, e.MetricType }).IsUnique();
            modelBuilder.Entity<UserAchievementBackfillState>().HasIndex(e => e.UserId).IsUnique();
            modelBuilder.Entity<AchievementMetricEpoch>().HasIndex(e => new { e.Scope, e.MetricType }).IsUnique();
            modelBuilder.Entity<ServerAchievement>().HasIndex(e => e.AchievementKey).IsUnique();
            modelBuilder.Entity<ServerAchievementMetricState>().HasIndex(e => e.MetricType).IsUnique();

            modelBuilder.Entity<SeriesMetadataCache>(entity =>
            {
                entity.ToTable("SeriesMetadataCaches");
                entity.HasIndex(e => e.SeriesId).IsUnique();
                entity.HasIndex(e => new { e.DatabaseVersion, e.HasMatch });
            });

            modelBuilder.Entity<LibraryPathMapping>(entity =>
            {
                entity.HasIndex(e => e.LibraryId).IsUnique();
                entity.HasIndex(e => e.SelectedFolderPathId);
                entity.HasIndex(e => e.IsEnabled);
            });
            modelBuilder.Entity<SafeModeHiddenLibrary>().HasIndex(e => new { e.UserId, e.LibraryId }).IsUnique();

            // Achievements: one evaluation state per user.
            modelBuilder.Entity<UserAchievementEvaluationState>().HasIndex(e => e.UserId).IsUnique();
        }
    }
}
