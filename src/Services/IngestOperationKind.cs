namespace KavitaDiscordWeb.Services;

/// <summary>
/// The two ingest operations the job runner performs.
/// </summary>
public enum IngestOperationKind
{
    Scan,
    Import
}
