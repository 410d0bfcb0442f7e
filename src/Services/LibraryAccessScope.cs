using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// The library-visibility state for a single request.
/// </summary>
/// <remarks>
/// All collections are read-only views; callers must treat them as immutable.
/// </remarks>
/// <param name="Libraries">
/// The libraries the user can see in this request. Empty when the user has no
/// library access.
/// </param>
/// <param name="LibrariesById">Lookup over <paramref name="Libraries"/> by library ID.</param>
/// <param name="LibraryIds">
/// Set of library IDs in <paramref name="Libraries"/>.
/// </param>
/// <param name="AccessibleSeriesCount">
/// Count of series across <paramref name="LibraryIds"/>.
/// </param>
/// <param name="SafeMode">
/// Resolved safe-mode policy that drove this scope.
/// </param>
public sealed record LibraryAccessScope(
    IReadOnlyList<Library> Libraries,
    IReadOnlyDictionary<int, Library> LibrariesById,
    IReadOnlySet<int> LibraryIds,
    int AccessibleSeriesCount,
    SafeModeFilter SafeMode);
