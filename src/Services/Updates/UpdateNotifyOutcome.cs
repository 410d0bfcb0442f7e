/*
 * Names three outcomes for a release check: Notify, UpToDate or Suppressed.
 */
namespace KavitaDiscordWeb.Services.Updates;

public enum UpdateNotifyOutcome
{
    Notify,
    UpToDate,
    Suppressed
}
