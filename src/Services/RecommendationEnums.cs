namespace KavitaDiscordWeb.Services;

/// <summary>Why a recommendation attempt returned what it did.</summary>
public enum RecommendationStatus
{
    Ok,
    NoLibraryAccess,
    NoReadingHistory,
    NoRecommendations
}

/// <summary>The query-style shelves of the Discover page.</summary>
public enum DiscoveryShelfKind
{
    HighestRated
}

/// <summary>Orders of the highest-rated listing.</summary>
public enum HighestRatedSort
{
    Rating,
    Shuffle,
    Newest
}
