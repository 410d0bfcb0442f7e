/*
 * Explicit numbers keep each member's value stable if the members are reordered.
 */
namespace KavitaDiscordWeb.Models;

public enum DeadlineJobStatus
{
    Pending = 0,
    Completed = 1,
    Cancelled = 2,
    Expired = 3
}
