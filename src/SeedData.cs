/*
 * Seeds a test user, four series and nine reading-progress rows the first time it runs. If the
 * Users set already has any row, it stops before adding anything. Steps run in a fixed order:
 * create the database, create and reload the user, then save the series so their Ids exist before
 * the progress rows that reference them.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace KavitaDiscordWeb;

public static class SeedData
{
    public static async Task InitializeAsync(IServiceProvider serviceProvider)
    {
        // The context and user manager are resolved from this scope and disposed with it when the
        // method returns.
        using var scope = serviceProvider.CreateScope();

        var kavitaContext = scope.ServiceProvider.GetRequiredService<KavitaDbContext>();
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();

        // Creates the database and its tables if they don't exist, so the query below has a table
        // to read.
        await kavitaContext.Database.EnsureCreatedAsync();

        // Any existing user means seeding already happened or real data exists, so repeated
        // startups add nothing.
        if (await kavitaContext.Users.AnyAsync())
        {
            return;
        }

        var user = new AppUser
        {
            UserName = "testuser",
            Email = "test@example.com",
            Created = DateTime.UtcNow,
            LastActive = DateTime.UtcNow
        };

        // The returned IdentityResult is not checked. If creation fails, the lookup below returns
        // null and the method stops before seeding series.
        await userManager.CreateAsync(user, "test123");

        user = await userManager.FindByNameAsync("testuser");
        if (user == null) return;

        // Every series uses LibraryId 1, and no library row is created here.
        var series = new List<Series>
        {
            new() { Name = "One Piece", LocalizedName = "One Piece", SortName = "One Piece", Created = DateTime.UtcNow.AddDays(-30), LastModified = DateTime.UtcNow.AddDays(-1), LibraryId = 1 },
            new() { Name = "Naruto", LocalizedName = "Naruto", SortName = "Naruto", Created = DateTime.UtcNow.AddDays(-25), LastModified = DateTime.UtcNow.AddDays(-2), LibraryId = 1 },
            new() { Name = "Attack on Titan", LocalizedName = "Attack on Titan", SortName = "Attack on Titan", Created = DateTime.UtcNow.AddDays(-20), LastModified = DateTime.UtcNow.AddDays(-3), LibraryId = 1 },
            new() { Name = "My Hero Academia", LocalizedName = "My Hero Academia", SortName = "My Hero Academia", Created = DateTime.UtcNow.AddDays(-15), LastModified = DateTime.UtcNow.AddDays(-4), LibraryId = 1 }
        };

        await kavitaContext.Series.AddRangeAsync(series);
        // Saving here makes the database assign series Ids. Without it, series[i].Id would still
        // be 0 when the progress rows copy it.
        await kavitaContext.SaveChangesAsync();

        // The first four rows are dated within the last 9 days and the rest 11 to 25 days back.
        // Series[0] gets chapters 1–3 with 20 + 24 + 22 = 66 pages.
        var progresses = new List<AppUserProgress>
        {
            new() { AppUserId = user.Id, SeriesId = series[0].Id, VolumeId = 1, ChapterId = 1, PagesRead = 20, Created = DateTime.UtcNow.AddDays(-2), LastModified = DateTime.UtcNow.AddDays(-2) },
            new() { AppUserId = user.Id, SeriesId = series[0].Id, VolumeId = 1, ChapterId = 2, PagesRead = 24, Created = DateTime.UtcNow.AddDays(-1), LastModified = DateTime.UtcNow.AddDays(-1) },
            new() { AppUserId = user.Id, SeriesId = series[1].Id, VolumeId = 2, ChapterId = 5, PagesRead = 45, Created = DateTime.UtcNow.AddDays(-3), LastModified = DateTime.UtcNow.AddDays(-3) },
            new() { AppUserId = user.Id, SeriesId = series[2].Id, VolumeId = 1, ChapterId = 3, PagesRead = 30, Created = DateTime.UtcNow.AddDays(-9), LastModified = DateTime.UtcNow.AddDays(-9) },

            new() { AppUserId = user.Id, SeriesId = series[0].Id, VolumeId = 1, ChapterId = 3, PagesRead = 22, Created = DateTime.UtcNow.AddDays(-11), LastModified = DateTime.UtcNow.AddDays(-11) },
            new() { AppUserId = user.Id, SeriesId = series[3].Id, VolumeId = 1, ChapterId = 1, PagesRead = 18, Created = DateTime.UtcNow.AddDays(-16), LastModified = DateTime.UtcNow.AddDays(-16) },
            new() { AppUserId = user.Id, SeriesId = series[1].Id, VolumeId = 2, ChapterId = 6, PagesRead = 40, Created = DateTime.UtcNow.AddDays(-18), LastModified = DateTime.UtcNow.AddDays(-18) },
            new() { AppUserId = user.Id, SeriesId = series[2].Id, VolumeId = 1, ChapterId = 4, PagesRead = 35, Created = DateTime.UtcNow.AddDays(-23), LastModified = DateTime.UtcNow.AddDays(-23) },
            new() { AppUserId = user.Id, SeriesId = series[3].Id, VolumeId = 1, ChapterId = 2, PagesRead = 28, Created = DateTime.UtcNow.AddDays(-25), LastModified = DateTime.UtcNow.AddDays(-25) }
        };

        await kavitaContext.AppUserProgresses.AddRangeAsync(progresses);
        await kavitaContext.SaveChangesAsync();
    }
}
