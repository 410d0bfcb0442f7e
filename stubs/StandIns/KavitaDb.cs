// Stand-in for Kavita's own SQLite database: writes a file with Kavita's tables (from the program's
// KavitaDbContext model), the user columns the program queries by SQL, an Admin role (id 1), users with
// Identity-hashed passwords, and the covers/ and bookmarks/ folders Kavita keeps beside its database.
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace StandIns;

/// <summary>A Kavita user; one with an <paramref name="OidcSubject"/> is managed by the identity provider and has no password.</summary>
public sealed record KavitaAccount(string Name, string Password, bool IsAdmin = false, string? OidcSubject = null);

public static class KavitaDb
{
    public const int AdminRoleId = 1;

    /// <summary>Writes a new Kavita-shaped database at <paramref name="path"/>; the accounts get ids 1, 2, … in order.</summary>
    public static void Create(string path, IReadOnlyList<KavitaAccount> accounts, string? sql = null)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)!;
        Directory.CreateDirectory(directory);
        foreach (var file in new[] { fullPath, fullPath + "-wal", fullPath + "-shm" })
        {
            File.Delete(file);
        }

        var connectionString = new SqliteConnectionStringBuilder { DataSource = fullPath, Pooling = false }.ToString();
        using (var context = new KavitaDbContext(new DbContextOptionsBuilder<KavitaDbContext>().UseSqlite(connectionString).Options))
        {
            context.Database.EnsureCreated();
        }

        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        // Only the Admin and Pleb roles are seeded, unlike Kavita, which also seeds roles such as
        // Download and Bookmark.
        Execute(connection, """
            ALTER TABLE AspNetUsers ADD COLUMN OidcId TEXT NULL;
            ALTER TABLE AspNetUsers ADD COLUMN IdentityProvider INTEGER NOT NULL DEFAULT 0;
            INSERT INTO AspNetRoles (Id, Name, NormalizedName, ConcurrencyStamp) VALUES (1, 'Admin', 'ADMIN', 'admin'), (2, 'Pleb', 'PLEB', 'pleb');
            PRAGMA journal_mode = WAL;
            """);

        var hasher = new PasswordHasher<AppUser>();
        var id = 0;
        foreach (var account in accounts)
        {
            id++;
            var user = new AppUser { Id = id, UserName = account.Name };
            using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO AspNetUsers (Id, UserName, NormalizedUserName, Email, NormalizedEmail, EmailConfirmed, PasswordHash,
                    SecurityStamp, ConcurrencyStamp, PhoneNumberConfirmed, TwoFactorEnabled, LockoutEnabled, AccessFailedCount,
                    Created, LastActive, OidcId, IdentityProvider)
                VALUES ($id, $name, $normalizedName, $email, $normalizedEmail, 1, $hash, $stamp, $stamp, 0, 0, 0, 0,
                    $now, $now, $oidcId, $identityProvider);
                INSERT INTO AspNetUserRoles (UserId, RoleId) VALUES ($id, $role);
                """;
            var email = account.Name.ToLowerInvariant() + "@example.org";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$name", account.Name);
            command.Parameters.AddWithValue("$normalizedName", account.Name.ToUpperInvariant());
            command.Parameters.AddWithValue("$email", email);
            command.Parameters.AddWithValue("$normalizedEmail", email.ToUpperInvariant());
            command.Parameters.AddWithValue("$hash", account.OidcSubject is null ? hasher.HashPassword(user, account.Password) : DBNull.Value);
            command.Parameters.AddWithValue("$oidcId", (object?)account.OidcSubject ?? DBNull.Value);
            command.Parameters.AddWithValue("$identityProvider", account.OidcSubject is null ? 0 : 1);
            command.Parameters.AddWithValue("$stamp", Guid.NewGuid().ToString("N"));
            command.Parameters.AddWithValue("$now", DateTime.UtcNow);
            command.Parameters.AddWithValue("$role", account.IsAdmin ? AdminRoleId : 2);
            command.ExecuteNonQuery();
        }

        if (!string.IsNullOrWhiteSpace(sql))
        {
            Execute(connection, sql);
        }

        Directory.CreateDirectory(Path.Combine(directory, "covers"));
        Directory.CreateDirectory(Path.Combine(directory, "bookmarks"));
        // Kavita keeps a cover image per series and an image per bookmark beside its database: each
        // file the rows name gets a small PNG.
        WriteImages(connection, "SELECT CoverImage FROM Series WHERE CoverImage IS NOT NULL", Path.Combine(directory, "covers"));
        WriteImages(connection, "SELECT FileName FROM AppUserBookmark WHERE FileName <> ''", Path.Combine(directory, "bookmarks"));
    }

    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    private static void WriteImages(SqliteConnection connection, string sql, string folder)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var file = Path.Combine(folder, reader.GetString(0).Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            if (!File.Exists(file))
            {
                File.WriteAllBytes(file, Png);
            }
        }
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
