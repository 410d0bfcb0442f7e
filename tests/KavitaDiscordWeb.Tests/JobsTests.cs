using System.Net;
using System.Text.Json;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.BackgroundJobs;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace KavitaDiscordWeb.Tests;

/// <summary>Runs jobs the way /Server/Cron does: "Run now", then the status poll.</summary>
public static class Jobs
{
    /// <summary>
    /// Returns the root of the JSON from the JobStatus handler, which holds the "jobs" and
    /// "recentRuns" arrays the callers read.
    /// </summary>
    public static async Task<JsonElement> StatusAsync(this HttpClient admin) =>
        JsonDocument.Parse(await admin.GetStringAsync("/Server/Cron?handler=JobStatus")).RootElement;

    /// <summary>Waits until the job's queued run has ended; returns its state and message.</summary>
    public static async Task<(string State, string? Message)> WaitForJobAsync(this HttpClient admin, string jobKey)
    {
        // Up to 300 polls with a 100 ms pause between them gives roughly 30 seconds plus request
        // time before the TimeoutException.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            foreach (var job in (await admin.StatusAsync()).GetProperty("jobs").EnumerateArray())
            {
                var state = job.GetProperty("state").GetString()!;
                // The wait ends at the first entry for this key whose state is neither "queued"
                // nor "running"; entries for other keys are ignored.
                if (job.GetProperty("key").GetString() == jobKey && state is not ("queued" or "running"))
                {
                    return (state, job.GetProperty("message").GetString());
                }
            }

            await Task.Delay(100);
        }

        throw new TimeoutException($"{jobKey} did not finish.");
    }

    public static async Task<(string State, string? Message)> RunJobAsync(this HttpClient admin, string jobKey)
    {
        var queued = await admin.PostFormAsync("/Server/Cron?handler=RunJob", "/Server/Cron", ("jobKey", jobKey));
        // A redirect back to the page confirms the job was queued before polling starts.
        Assert.Equal(HttpStatusCode.Redirect, queued.StatusCode);
        return await admin.WaitForJobAsync(jobKey);
    }

    public static async Task<string> CronFlashAsync(this HttpClient admin)
    {
        var html = await admin.GetStringAsync("/Server/Cron");
        // The alert markup `role="alert">` is 13 characters long, so the slice starts right after
        // it and runs to the next "<button". An empty string means the page had no alert.
        var start = html.IndexOf("role=\"alert\">", StringComparison.Ordinal);
        return start < 0 ? "" : html[(start + 13)..html.IndexOf("<button", start, StringComparison.Ordinal)].Trim();
    }
}

public class JobsTests
{
    [Fact]
    public async Task The_backup_job_runs_from_the_jobs_page_and_writes_a_valid_copy_of_the_app_database()
    {
        using var factory = new AppFactory();
        var admin = await factory.AdminAsync();
        var page = await admin.GetStringAsync("/Server/Cron");
        Assert.Contains("Database Backup", page);
        // The schedule field is named by the job's key inside ScheduleValues, which is the name
        // the save form below posts.
        Assert.Contains("name=\"ScheduleValues[cron_database_backup]\"", page);
        Assert.Contains("<code>0 2 * * *</code> (default)", page);

        var (state, message) = await admin.RunJobAsync(ApplicationSetting.DatabaseBackupCronKey);

        Assert.Equal("succeeded", state);
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(factory.Folder, "data", "backups")));
        // The backup file name carries an 8-digit date and a 6-digit time.
        Assert.Matches(@"app-backup-\d{8}-\d{6}\.db$", backup);
        Assert.Contains(Path.GetFileName(backup), message);
        // The copy is opened read-only and without pooling, so the file is not held open once the
        // connection is disposed.
        await using (var copy = new SqliteConnection($"Data Source={backup};Mode=ReadOnly;Pooling=False"))
        {
            await copy.OpenAsync();
            await using var command = copy.CreateCommand();
            // Reading a stored setting from the copy shows that the settings table's rows came
            // across, not just an empty file.
            command.CommandText = "SELECT Value FROM ApplicationSettings WHERE Key = 'cron_library_ingest_import'";
            Assert.Equal("0 4 * * *", await command.ExecuteScalarAsync());
        }

        var recent = (await admin.StatusAsync()).GetProperty("recentRuns").EnumerateArray().Single();
        Assert.Equal(ApplicationSetting.DatabaseBackupCronKey, recent.GetProperty("key").GetString());
        // A run started from the page is recorded with the trigger "Manual".
        Assert.Equal("Manual", recent.GetProperty("trigger").GetString());
        Assert.Contains("Last successful run", await admin.GetStringAsync("/Server/Cron"));
    }

    [Fact]
    public async Task Saving_schedules_stores_a_valid_expression_in_the_server_zone_and_refuses_an_invalid_one()
    {
        using var factory = new AppFactory();
        var admin = await factory.AdminAsync();
        (string, string)[] Form(string backupCron, bool enabled = true) =>
        [
            ("ServerTimeZoneId", "Asia/Tokyo"), ("ScanSettleWindowMinutes", "30"),
            ("ScheduleValues[cron_database_backup]", backupCron),
            ("ScheduleEnabled[cron_database_backup]", enabled ? "true" : "false")
        ];

        await admin.PostFormAsync("/Server/Cron", "/Server/Cron", Form("15 1 * * *"));
        var page = await admin.GetStringAsync("/Server/Cron");
        Assert.Contains("value=\"15 1 * * *\"", page);
        // With the server zone set to Asia/Tokyo, the next run is shown at 01:15:00, the time
        // written in the expression.
        Assert.Matches(@"<code>15 1 \* \* \*</code>\s*· Next run: \d{4}-\d\d-\d\d 01:15:00", page);
        var stored = await factory.WithAppDbAsync(db => db.ApplicationSettings.ToDictionaryAsync(s => s.Key, s => s.Value));
        Assert.Equal("15 1 * * *", stored[ApplicationSetting.DatabaseBackupCronKey]);
        Assert.Equal("Asia/Tokyo", stored[ApplicationSetting.ServerTimeZoneKey]);
        Assert.Equal("30", stored[ApplicationSetting.ScanSettleWindowMinutesKey]);

        // Plain text instead of a 5-part cron is refused, and the earlier value stays stored.
        await admin.PostFormAsync("/Server/Cron", "/Server/Cron", Form("every day at noon"));
        Assert.Equal("Database Backup was not saved: Enter a valid 5-part cron schedule.", await admin.CronFlashAsync());
        Assert.Equal("15 1 * * *", await factory.WithAppDbAsync(db =>
            db.ApplicationSettings.Where(s => s.Key == ApplicationSetting.DatabaseBackupCronKey).Select(s => s.Value).SingleAsync()));

        // A blank expression with the job turned off shows the default expression and the
        // turned-off notice.
        await admin.PostFormAsync("/Server/Cron", "/Server/Cron", Form("", enabled: false));
        page = await admin.GetStringAsync("/Server/Cron");
        Assert.Contains("<code>0 2 * * *</code> (default)", page);
        Assert.Contains("Turned off. It will not run on a schedule until you switch it back on.", page);

        // An expression for February 30 is accepted and stored. The check expects the enabled flag
        // to read "false" even though this form sends "true".
        await admin.PostFormAsync("/Server/Cron", "/Server/Cron", Form("0 0 30 2 *"));
        stored = await factory.WithAppDbAsync(db => db.ApplicationSettings.ToDictionaryAsync(s => s.Key, s => s.Value));
        Assert.Equal("0 0 30 2 *", stored[ApplicationSetting.DatabaseBackupCronKey]);
        Assert.Equal("false", stored[ApplicationSetting.DatabaseBackupCronKey + "_enabled"]);
    }

    [Fact]
    public async Task A_job_abandoned_three_times_in_a_row_is_held_back_until_run_by_hand()
    {
        using var factory = new AppFactory();
        var admin = await factory.AdminAsync();
        await factory.WithAppDbAsync(db =>
        {
            // Two abandoned attempts plus an attempt that started an hour ago and never ended set
            // up the case where the next scheduled run counts a third.
            db.BackgroundJobExecutionStates.Add(new BackgroundJobExecutionState
            {
                JobKey = ApplicationSetting.DatabaseBackupCronKey,
                AttemptStartedAtUtc = DateTime.UtcNow.AddHours(-1),
                ConsecutiveAbandonedAttempts = 2
            });
            return db.SaveChangesAsync();
        });
        var job = factory.Services.GetServices<IBackgroundJob>().Single(j => j.Key == ApplicationSetting.DatabaseBackupCronKey);

        var scheduled = await job.RunAsync(new BackgroundJobRunContext(Trigger: BackgroundJobTrigger.Scheduled), CancellationToken.None);

        Assert.Equal(BackgroundJobRunState.Skipped, scheduled.State);
        Assert.Contains("Paused: 3 attempts in a row ended with the application stopping", await admin.GetStringAsync("/Server/Cron"));
        // A skipped run never reaches the backup step, so the backups folder is never created.
        Assert.False(Directory.Exists(Path.Combine(factory.Folder, "data", "backups")));

        // Running the job by hand clears the pause, and on success the abandoned count goes back
        // to 0 and the start time is cleared.
        Assert.Equal("succeeded", (await admin.RunJobAsync(ApplicationSetting.DatabaseBackupCronKey)).State);
        Assert.DoesNotContain("Paused: 3 attempts", await admin.GetStringAsync("/Server/Cron"));
        var state = await factory.WithAppDbAsync(db => db.BackgroundJobExecutionStates.SingleAsync(s => s.JobKey == ApplicationSetting.DatabaseBackupCronKey));
        Assert.Equal(0, state.ConsecutiveAbandonedAttempts);
        Assert.Null(state.AttemptStartedAtUtc);
    }

    /// <summary>
    /// Test job that records each run as "key:trigger:user" and can be told to throw. The lock
    /// guards the shared list, since runs are not started from the test's own code path.
    /// </summary>
    private sealed class RecordingJob(string key, int order, List<string> runs, bool fails = false) : IBackgroundJob
    {
        public string Key => key;
        public string DisplayName => key;
        public string Description => key;
        public bool IncludeInRefreshAll => true;
        public int RefreshAllOrder => order;

        public async Task<BackgroundJobRunResult> RunAsync(BackgroundJobRunContext context, CancellationToken cancellationToken)
        {
            lock (runs) runs.Add($"{key}:{context.Trigger}:{context.TriggeredByUserId}");
            await Task.Delay(50, cancellationToken);
            // When fails is set, the exception comes after the delay, so the run is recorded first
            // and then fails.
            return fails ? throw new InvalidOperationException($"{key} broke") : BackgroundJobRunResult.Succeeded($"{key} done");
        }
    }

    [Fact]
    public async Task Refresh_all_runs_its_jobs_one_at_a_time_in_order_and_a_failing_one_does_not_stop_the_batch()
    {
        var runs = new List<string>();
        using var factory = new AppFactory();
        using var host = factory.WithWebHostBuilder(builder => builder.ConfigureTestServices(services =>
        {
            // The order-2 job is registered before the order-1 job, so the expected run order has
            // to come from RefreshAllOrder and not from registration order.
            services.AddSingleton<IBackgroundJob>(new RecordingJob("refresh_second", 2, runs, fails: true));
            services.AddSingleton<IBackgroundJob>(new RecordingJob("refresh_first", 1, runs));
        }));
        // Automatic redirects are off so the sign-in response's redirect status can be checked.
        var client = host.CreateClient(new() { AllowAutoRedirect = false });
        Assert.Equal(HttpStatusCode.Redirect, (await client.SignInAsync("admin", AppFactory.AdminPassword)).StatusCode);

        await client.PostFormAsync("/Server/Cron?handler=RefreshAll", "/Server/Cron");
        Assert.StartsWith("Queued ", await client.CronFlashAsync());
        Assert.Equal(("failed", "refresh_second broke"), await client.WaitForJobAsync("refresh_second"));

        // The user id 1 is the signed-in admin who pressed Refresh all. Both entries being present
        // shows that the failing job did not stop the batch.
        Assert.Equal(["refresh_first:RefreshAll:1", "refresh_second:RefreshAll:1"], runs);
        Assert.Equal(("succeeded", "refresh_first done"), await client.WaitForJobAsync("refresh_first"));
    }
}
