/*
 * Maps an EF Core Identity context onto the tables of an existing Kavita database so that series,
 * libraries, volumes, chapters, files and per-user reading data can be queried. All four
 * SaveChanges overloads are overridden to throw InvalidOperationException, so a tracked change
 * fails at save time instead of reaching the database. OnModelCreating first lets the Identity
 * base class build its user and role model, and then ConfigureKavitaModel adds table names, keys,
 * renamed columns and foreign keys. Some entities, such as GenreSeriesMetadata and
 * AppUserSeriesPreference, get only a table name and a key.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Data
{
    /// <summary>
    /// Read-only view of the Kavita database, mapped onto Kavita's existing tables
    /// (Series, Library, FolderPath, Volume, Chapter, MangaFile and related tables).
    ///
    /// SaveChanges* throws.
    /// </summary>
    public class KavitaDbContext : IdentityDbContext<AppUser, AppRole, int,
        IdentityUserClaim<int>, AppUserRole, IdentityUserLogin<int>,
        IdentityRoleClaim<int>, IdentityUserToken<int>>
    {
        /// <summary>
        /// The provider and the connection come entirely from the caller's options, and the
        /// constructor adds nothing of its own.
        /// </summary>
        public KavitaDbContext(DbContextOptions<KavitaDbContext> options) : base(options)
        {
        }

        // ── Hard write guard ──────────────────────────────────────────────────────

        public override int SaveChanges() =>
            throw new InvalidOperationException("KavitaDbContext is read-only. Do not write to the Kavita database.");

        /// <summary>
        /// Every public overload is overridden, not just the parameterless one, so no save path on
        /// this context reaches the base implementation.
        /// </summary>
        public override int SaveChanges(bool acceptAllChangesOnSuccess) =>
            throw new InvalidOperationException("KavitaDbContext is read-only. Do not write to the Kavita database.");

        /// <summary>
        /// These methods are not async, so the exception is thrown to the caller at call time
        /// instead of being stored in a returned Task; code that awaits the call still sees it.
        /// </summary>
        public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("KavitaDbContext is read-only. Do not write to the Kavita database.");

        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
            CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("KavitaDbContext is read-only. Do not write to the Kavita database.");

        // ── DbSets over Kavita's existing tables ──────────────────────────────────

        public DbSet<Series> Series { get; set; } = default!;
        public DbSet<Library> Libraries { get; set; } = default!;
        public DbSet<FolderPath> FolderPaths { get; set; } = default!;
        public DbSet<Volume> Volumes { get; set; } = default!;
        public DbSet<Chapter> Chapters { get; set; } = default!;
        public DbSet<MangaFile> MangaFiles { get; set; } = default!;
        public DbSet<AppUserProgress> AppUserProgresses { get; set; } = default!;
        public DbSet<AppUserAnnotation> AppUserAnnotations { get; set; } = default!;
        public DbSet<AppUserBookmark> AppUserBookmarks { get; set; } = default!;
        public DbSet<AppUserRating> AppUserRatings { get; set; } = default!;
        /// <summary>
        /// These are link rows between users and libraries; their composite key and renamed columns
        /// are set in ConfigureKavitaModel.
        /// </summary>
        public DbSet<AppUserLibrary> AppUserLibraries { get; set; } = default!;
        public DbSet<SeriesMetadata> SeriesMetadata { get; set; } = default!;
        public DbSet<Genre> Genres { get; set; } = default!;
        public DbSet<GenreSeriesMetadata> GenreSeriesMetadata { get; set; } = default!;
        public DbSet<AppUserSeriesPreference> AppUserSeriesPreferences { get; set; } = default!;

        /// <summary>
        /// The base call must come first because it configures the Identity tables and keys for
        /// AppUser and AppRole, and the user-role relationships added afterwards build on them.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);
            ConfigureKavitaModel(builder);
        }

        /// <summary>
        /// It is static and internal, so it uses no instance state and can be applied to any
        /// ModelBuilder in this assembly.
        /// </summary>
        internal static void ConfigureKavitaModel(ModelBuilder builder)
        {
            // HasMany with no navigation argument means AppUser exposes no role collection, and
            // each AppUserRole must reference a user through UserId.
            builder.Entity<AppUser>()
                .HasMany<AppUserRole>()
                .WithOne(ur => ur.User)
                .HasForeignKey(ur => ur.UserId)
                .IsRequired();

            builder.Entity<AppRole>()
                .HasMany<AppUserRole>()
                .WithOne(ur => ur.Role)
                .HasForeignKey(ur => ur.RoleId)
                .IsRequired();

            builder.Entity<Series>(entity =>
            {
                entity.HasKey(e => e.Id);
                entity.ToTable("Series");
            });

            builder.Entity<Library>(entity =>
            {
                entity.ToTable("Library");
                entity.HasKey(e => e.Id);
            });

            builder.Entity<FolderPath>(entity =>
            {
                entity.ToTable("FolderPath");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Path).HasColumnName("Path");
                entity.Property(e => e.LastScanned).HasColumnName("LastScanned");
                // This declares an index on LibraryId, but no relationship to Library is
                // configured, so queries match folders to libraries by that id.
                entity.HasIndex(e => e.LibraryId);
            });

            builder.Entity<AppUserLibrary>(entity =>
            {
                entity.ToTable("AppUserLibrary");
                entity.HasKey(e => new { e.UserId, e.LibraryId });
                // The table's columns are named AppUsersId and LibrariesId; for example, a row
                // with AppUsersId 3 and LibrariesId 7 loads as UserId 3 and LibraryId 7.
                entity.Property(e => e.UserId).HasColumnName("AppUsersId");
                entity.Property(e => e.LibraryId).HasColumnName("LibrariesId");
            });

            builder.Entity<SeriesMetadata>(entity =>
            {
                entity.ToTable("SeriesMetadata");
                entity.HasKey(e => e.Id);
            });

            builder.Entity<Genre>(entity =>
            {
                entity.ToTable("Genre");
                entity.HasKey(e => e.Id);
            });

            builder.Entity<GenreSeriesMetadata>(entity =>
            {
                entity.ToTable("GenreSeriesMetadata");
                // Only a composite key is set and no relationships, so linking genres to series
                // metadata needs explicit joins on these two ids.
                entity.HasKey(e => new { e.GenresId, e.SeriesMetadatasId });
            });

            builder.Entity<Volume>(entity =>
            {
                entity.ToTable("Volume");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Name).IsRequired();
                // Calling WithMany() without an argument leaves Series without a Volumes
                // collection, so navigation runs only from a volume to its series.
                entity.HasOne(e => e.Series).WithMany().HasForeignKey(e => e.SeriesId).IsRequired();
            });

            builder.Entity<Chapter>(entity =>
            {
                entity.ToTable("Chapter");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Number).IsRequired();
                entity.HasOne(e => e.Volume)
                      .WithMany(v => v.Chapters)
                      .HasForeignKey(e => e.VolumeId)
                      .IsRequired();
            });

            builder.Entity<MangaFile>(entity =>
            {
                entity.ToTable("MangaFile");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.FilePath).IsRequired();
                // Together with the Chapter mapping, this gives the path Volume.Chapters to
                // Chapter.MangaFiles, so a volume's files can be loaded through Include.
                entity.HasOne(e => e.Chapter)
                      .WithMany(c => c.MangaFiles)
                      .HasForeignKey(e => e.ChapterId)
                      .IsRequired();
            });

            builder.Entity<AppUserProgress>(entity =>
            {
                // Unlike the other tables mapped here, this table name is plural.
                entity.ToTable("AppUserProgresses");
                entity.HasKey(e => e.Id);
                entity.HasOne(e => e.AppUser).WithMany().HasForeignKey(e => e.AppUserId).IsRequired();
                // Series.UserProgress is the only collection on Series that this method
                // configures.
                entity.HasOne(e => e.Series).WithMany(s => s.UserProgress).HasForeignKey(e => e.SeriesId).IsRequired();
            });

            builder.Entity<AppUserAnnotation>(entity =>
            {
                entity.ToTable("AppUserAnnotation");
                entity.HasKey(e => e.Id);
                entity.HasOne(e => e.AppUser).WithMany().HasForeignKey(e => e.AppUserId).IsRequired();
                entity.HasOne(e => e.Series).WithMany().HasForeignKey(e => e.SeriesId).IsRequired();
                entity.HasOne(e => e.Chapter).WithMany().HasForeignKey(e => e.ChapterId).IsRequired();
            });

            builder.Entity<AppUserBookmark>(entity =>
            {
                entity.ToTable("AppUserBookmark");
                entity.HasKey(e => e.Id);
                entity.HasOne(e => e.AppUser).WithMany().HasForeignKey(e => e.AppUserId).IsRequired();
                entity.HasOne(e => e.Series).WithMany().HasForeignKey(e => e.SeriesId).IsRequired();
                entity.HasOne(e => e.Chapter).WithMany().HasForeignKey(e => e.ChapterId).IsRequired();
                entity.HasOne(e => e.Volume).WithMany().HasForeignKey(e => e.VolumeId).IsRequired();
            });

            builder.Entity<AppUserSeriesPreference>(entity =>
            {
                entity.ToTable("AppUserSeriesPreference");
                // Only the table and the key are configured; no relationship to users or series is
                // mapped.
                entity.HasKey(e => e.Id);
            });

            builder.Entity<AppUserRating>(entity =>
            {
                entity.ToTable("AppUserRating");
                entity.HasKey(e => e.Id);
                entity.HasOne(e => e.AppUser).WithMany().HasForeignKey(e => e.AppUserId).IsRequired();
                entity.HasOne(e => e.Series).WithMany().HasForeignKey(e => e.SeriesId).IsRequired();
            });
        }
    }
}
