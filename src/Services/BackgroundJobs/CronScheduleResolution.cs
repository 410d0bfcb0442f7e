namespace KavitaDiscordWeb.Services;

/// <summary>
/// What a schedule resolves to right now: the stored override (null when the default is in
/// effect), the expression that actually fires, and its next occurrence.
/// </summary>
/// <param name="NextOccurrenceUtc">Null when the job is switched off, or the expression never fires again.</param>
/// <param name="ValidationError">Set when the stored override does not parse; the default fires instead.</param>
public sealed record CronScheduleResolution(
    CronScheduleDefinition Definition,
    string? ConfiguredExpression,
    string EffectiveExpression,
    bool UsesDefaultExpression,
    DateTimeOffset? NextOccurrenceUtc,
    string? ValidationError,
    bool IsEnabled,
    bool NeverOccurs);
