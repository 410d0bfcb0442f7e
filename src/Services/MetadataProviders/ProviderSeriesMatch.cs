namespace KavitaDiscordWeb.Services.MetadataProviders;

/// <summary>
/// Provider-agnostic view of a per-series match so the controllers + display layer can render
/// any <see cref="IMetadataMatchProvider"/> consistently. Each provider is responsible for
/// projecting its own external ID model into Int32 here.
/// </summary>
public sealed record ProviderSeriesMatch(
    int KavitaSeriesId,
    bool HasMatch,
    int? ExternalId,
    string? Title,
    string? Status,
    string? MatchMethod,
    bool HasManualOverride,
    int? ManualExternalId);
