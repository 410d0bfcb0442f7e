/*
 * Manages notification groups, each a named Discord webhook, and the table that assigns each
 * library to at most one group. Create and update validate the name and URL, trim both, and look
 * up the webhook's channel id through the webhook service whenever a new URL is stored. Saving
 * assignments compares the posted map with the stored rows. It asks for an acknowledgement before
 * a library hidden in safe mode gets a group, and stamps every changed assignment with a single
 * catalog snapshot from the baseline service. Each operation writes its changes with one
 * SaveChanges call on the shared context.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Notifications;

/// <summary>
/// Creates, renames and deletes notification groups and assigns libraries to them. A library
/// joining a group starts from the catalog's current ids, so its backlog is not announced.
/// </summary>
public sealed class NotificationGroupService
{
    private readonly AppDbContext _appContext;
    private readonly DiscordWebhookService _webhookService;
    private readonly NotificationBaselineService _baselineService;
    private readonly ILogger<NotificationGroupService> _logger;

    public NotificationGroupService(
        AppDbContext appContext,
        DiscordWebhookService webhookService,
        NotificationBaselineService baselineService,
        ILogger<NotificationGroupService> logger)
    {
        _appContext = appContext;
        _webhookService = webhookService;
        _baselineService = baselineService;
        _logger = logger;
    }

    public async Task<IReadOnlyList<NotificationGroup>> GetGroupsAsync(CancellationToken cancellationToken = default)
        => await _appContext.NotificationGroups.AsNoTracking()
            .Include(group => group.Libraries)
            .OrderBy(group => group.Name)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Keyed by library id, so this expects one assignment row per library; two rows for the same
    /// library would make the dictionary build throw.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, int>> GetGroupIdsByLibraryAsync(CancellationToken cancellationToken = default)
        => await _appContext.LibraryNotificationGroups.AsNoTracking()
            .ToDictionaryAsync(assignment => assignment.LibraryId, assignment => assignment.NotificationGroupId, cancellationToken);

    public async Task<GroupChangeResult> CreateGroupAsync(string? name, string? webhookUrl, CancellationToken cancellationToken = default)
    {
        // A null from Validate means both values are non-blank, which is what lets the
        // null-forgiving trims below run.
        if (Validate(name, webhookUrl) is { } error)
        {
            return new GroupChangeResult(false, error);
        }

        var now = DateTime.UtcNow;
        var group = new NotificationGroup
        {
            Name = name!.Trim(),
            WebhookUrl = webhookUrl!.Trim(),
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };
        // The channel id is looked up before the group is saved; when the lookup yields nothing,
        // the group is still created with a null channel id.
        group.ChannelId = (await _webhookService.ResolveWebhookIdentityAsync(group.WebhookUrl, cancellationToken))?.ChannelId;
        _appContext.NotificationGroups.Add(group);
        await _appContext.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Notification group {GroupId} '{Name}' created", group.Id, group.Name);
        return new GroupChangeResult(true);
    }

    public async Task<GroupChangeResult> UpdateGroupAsync(int id, string? name, string? webhookUrl, CancellationToken cancellationToken = default)
    {
        // The group is looked up before the input is validated, so a deleted group is reported
        // even when the posted values are also invalid.
        var group = await _appContext.NotificationGroups.FirstOrDefaultAsync(g => g.Id == id, cancellationToken);
        if (group is null)
        {
            return new GroupChangeResult(false, "That notification group no longer exists.");
        }

        if (Validate(name, webhookUrl) is { } error)
        {
            return new GroupChangeResult(false, error);
        }

        var url = webhookUrl!.Trim();
        // The URL is compared after trimming and ordinally, so only a real change to it triggers a
        // new channel lookup; an unchanged URL keeps the stored channel id.
        if (!string.Equals(url, group.WebhookUrl, StringComparison.Ordinal))
        {
            group.WebhookUrl = url;
            group.ChannelId = (await _webhookService.ResolveWebhookIdentityAsync(url, cancellationToken))?.ChannelId;
        }

        group.Name = name!.Trim();
        group.UpdatedAtUtc = DateTime.UtcNow;
        await _appContext.SaveChangesAsync(cancellationToken);
        return new GroupChangeResult(true);
    }

    public async Task<GroupChangeResult> DeleteGroupAsync(int id, CancellationToken cancellationToken = default)
    {
        // The group's library assignments are loaded too, so the context tracks them when the
        // group is removed.
        var group = await _appContext.NotificationGroups.Include(g => g.Libraries)
            .FirstOrDefaultAsync(g => g.Id == id, cancellationToken);
        if (group is null)
        {
            return new GroupChangeResult(false, "That notification group no longer exists.");
        }

        _appContext.NotificationGroups.Remove(group);
        await _appContext.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Notification group {GroupId} '{Name}' deleted", group.Id, group.Name);
        return new GroupChangeResult(true);
    }

    /// <summary>
    /// Applies the posted library-to-group map (null = no group). Routing a library that is
    /// hidden in safe mode to a newly chosen group needs the admin's acknowledgement.
    /// </summary>
    public async Task<GroupChangeResult> SaveAssignmentsAsync(
        Dictionary<int, int?> libraryToGroup,
        bool acknowledgeSensitivity,
        CancellationToken cancellationToken = default)
    {
        // Every posted group id is checked before anything is touched; one missing group rejects
        // the whole map and nothing is saved.
        var groupIds = (await _appContext.NotificationGroups.Select(g => g.Id).ToListAsync(cancellationToken)).ToHashSet();
        if (libraryToGroup.Values.Any(groupId => groupId.HasValue && !groupIds.Contains(groupId.Value)))
        {
            return new GroupChangeResult(false, "One of the chosen notification groups no longer exists.");
        }

        // These rows are tracked (no AsNoTracking), so the edits made to them below are picked up
        // by the final save.
        var existing = await _appContext.LibraryNotificationGroups
            .ToDictionaryAsync(assignment => assignment.LibraryId, cancellationToken);
        // A pair counts as changed when its target differs from the stored group. Example: stored
        // {5→2}, posted {5:2, 6:null, 7:3}. Library 5 is unchanged, library 6 has no row and no
        // group so it is also unchanged, and library 7 is changed. Libraries left out of the map
        // keep their rows.
        var changed = libraryToGroup
            .Where(pair => existing.GetValueOrDefault(pair.Key)?.NotificationGroupId != pair.Value)
            .ToList();

        var hiddenLibraryIds = await _appContext.LibraryPathMappings.AsNoTracking()
            .Where(mapping => mapping.HideInSafeMode)
            .Select(mapping => mapping.LibraryId)
            .ToListAsync(cancellationToken);
        // Only changes that give a hidden library a group need the acknowledgement, and moves
        // between groups count. Clearing a hidden library's group never needs it. A map with no
        // changes can never trip this check.
        if (!acknowledgeSensitivity && changed.Any(pair => pair.Value.HasValue && hiddenLibraryIds.Contains(pair.Key)))
        {
            return new GroupChangeResult(false,
                "A library hidden in safe mode would be announced to a shared channel. Confirm this to save.",
                NeedsSensitivityAck: true);
        }

        if (changed.Count == 0)
        {
            return new GroupChangeResult(true);
        }

        // One snapshot serves all changed libraries, so every library assigned in this save starts
        // from the same series and file ids.
        var catalog = await _baselineService.CaptureCatalogAsync(cancellationToken);
        foreach (var (libraryId, groupId) in changed)
        {
            var assignment = existing.GetValueOrDefault(libraryId);
            if (!groupId.HasValue)
            {
                // A null target only passes the changed filter when a stored row exists, so the
                // assignment here is never null.
                _appContext.LibraryNotificationGroups.Remove(assignment!);
                continue;
            }

            if (assignment is null)
            {
                assignment = new LibraryNotificationGroup { LibraryId = libraryId };
                _appContext.LibraryNotificationGroups.Add(assignment);
            }

            assignment.NotificationGroupId = groupId.Value;
            // The starting ids are reset on moves as well as on new assignments, so a library
            // moved to another group is announced there only from this point on.
            assignment.StartingSeriesId = catalog.SeriesId;
            assignment.StartingMangaFileId = catalog.MangaFileId;
        }

        await _appContext.SaveChangesAsync(cancellationToken);
        return new GroupChangeResult(true);
    }

    private string? Validate(string? name, string? webhookUrl)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Give the notification group a name.";
        }

        // The URL is checked in trimmed form, the same form the callers store.
        return string.IsNullOrWhiteSpace(webhookUrl) || !_webhookService.IsValidDiscordWebhookUrl(webhookUrl.Trim())
            ? "Invalid group webhook URL. It should be in the format: https://discord.com/api/webhooks/..."
            : null;
    }

    public sealed record GroupChangeResult(bool Succeeded, string? Error = null, bool NeedsSensitivityAck = false);
}
