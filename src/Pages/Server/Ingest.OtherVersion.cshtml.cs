using Cronos;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Services;

namespace KavitaDiscordWeb.Pages.Server;

[AdminOnly]
public partial class IngestModel : PageModel
{
    /// <summary>
    /// Cron helper modal: which attribute group (announcement / cron) this row's helper writes.
    /// Drives the preset list and the modal's preview target.
    /// </summary>
    public string CronHelperTarget { get; set; } = "cron";

    /// <summary>
    /// Cron helper modal: <c>{rowIdx}</c> when launched from a library row's gear button, or
    /// <c>"sweep"</c> for the shared library_scan_cron. The modal echoes this back as both a
    /// hidden form field and a data-* attribute on its trigger buttons so a single shared modal
    /// can serve every row.
    /// </summary>
    public string CronHelperRowKey { get; set; } = "sweep";

    /// <summary>
    /// Currently active cron preset key for the modal's per-tab indicator, or null for the
    /// manual tab (i.e. the value doesn't match any preset).
    /// </summary>
    public string? CronHelperCurrentPresetKey { get; set; }

    /// <summary>
    /// Schedule presets bound to the import and review selects on this page. Shared static list,
    /// since the configuration doesn't change at runtime.
    /// </summary>
    public IReadOnlyList<CronPreset> CronPresets => AllCronPresets;

    /// <summary>
    /// One preset in the import, review and helper selects: Value is posted as the option value and
    /// Label is the visible text. Every select places a blank "Now (trigger worker)" option before
    /// the presets, so a preset with an empty Value would post the same as that option. Key is the
    /// form CronHelperCurrentPresetKey takes for the modal's indicator.
    /// </summary>
    public readonly record struct CronPreset(string Value, string Label, string Key);
}
