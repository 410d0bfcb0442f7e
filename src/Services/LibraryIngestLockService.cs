/*
 * Shares one single-slot semaphore, admitting one holder at a time.
 */
using System.Threading;

namespace KavitaDiscordWeb.Services;

public sealed class LibraryIngestLockService
{
    public SemaphoreSlim OperationLock { get; } = new(1, 1);
}
