using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace KavitaDiscordWeb.Tests;

public class IngestTests
{
    [Fact]
    public async Task Runs_left_running_by_an_earlier_process_are_marked_interrupted_at_the_next_start()
    {
        using var factory = new AppFactory();
        factory.CreateClient();
        var earlier = DateTime.UtcNow.AddDays(-1);
        await factory.WithAppDbAsync(db =>
        {
            db.LibraryIngestImportRuns.Add(new LibraryIngestImportRun { RunIdentifier = Guid.NewGuid(), TriggerType = "manual", Status = "running", StartedAtUtc = earlier });
            db.LibraryIngestScanRuns.Add(new LibraryIngestScanRun { Trigger = "manual", Status = "running", StartedAtUtc = earlier });
            db.LibraryInventoryScanRuns.Add(new LibraryInventoryScanRun { Trigger = "manual", Status = "running", StartedAtUtc = earlier });
            db.LibraryIngestScanRuns.Add(new LibraryIngestScanRun { Trigger = "manual", Status = "running", StartedAtUtc = DateTime.UtcNow.AddMinutes(1) });
            return db.SaveChangesAsync();
        });

        var reconciler = factory.Services.GetServices<IHostedService>().OfType<StartupRunReconcilerService>().Single();
        await reconciler.StartAsync(CancellationToken.None);

        var statuses = await factory.WithAppDbAsync(async db =>
            (await db.LibraryIngestImportRuns.Select(r => r.Status).ToListAsync())
            .Concat(await db.LibraryIngestScanRuns.OrderBy(r => r.Id).Select(r => r.Status).ToListAsync())
            .Concat(await db.LibraryInventoryScanRuns.Select(r => r.Status).ToListAsync()).ToList());
        Assert.Equal(["interrupted", "interrupted", "running", "interrupted"], statuses);
    }
}
