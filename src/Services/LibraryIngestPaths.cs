/*
 * Derives the folders an ingest mapping works in and moves files into them. The completed,
 * conflict and skipped folders default to fixed subfolders of the effective path unless the
 * mapping overrides them; moves keep a file's subfolder layout, pick a free name on collision, and
 * pruning then removes emptied source folders while sparing the root and managed folders.
 */
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services;

public static class LibraryIngestPaths
{
    public const string CompletedFolderName = "_completed";
    public const string ConflictFolderName = "_conflict";
    public const string SkippedFolderName = "_skipped";

    /// <summary>
    /// Compared without regard to case against Path.GetExtension output, which includes the leading
    /// dot, so photo.JPG matches and a file with no extension never does.
    /// </summary>
    private static readonly HashSet<string> LooseImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".bmp",
        ".gif",
        ".tif",
        ".tiff",
        ".webp",
        ".avif",
        ".jxl"
    };

    public static string GetEffectivePath(LibraryIngestFolderMapping mapping)
    {
        // A blank or whitespace LocalPath falls back to SourcePath; the three Resolve methods
        // below build their default subfolders on whichever wins.
        if (!string.IsNullOrWhiteSpace(mapping.LocalPath))
        {
            return mapping.LocalPath!;
        }

        return mapping.SourcePath;
    }

    public static string ResolveCompletedFolderPath(LibraryIngestFolderMapping mapping)
    {
        if (!string.IsNullOrWhiteSpace(mapping.CompletedFolderPath))
        {
            return mapping.CompletedFolderPath!;
        }

        // With effective path /ingest and no override this gives /ingest/_completed, so by default
        // the managed folders sit inside the ingest source itself.
        return Path.Combine(GetEffectivePath(mapping), CompletedFolderName);
    }

    public static string ResolveConflictFolderPath(LibraryIngestFolderMapping mapping)
    {
        if (!string.IsNullOrWhiteSpace(mapping.ConflictFolderPath))
        {
            return mapping.ConflictFolderPath!;
        }

        return Path.Combine(GetEffectivePath(mapping), ConflictFolderName);
    }

    public static string ResolveSkippedFolderPath(LibraryIngestFolderMapping mapping)
    {
        if (!string.IsNullOrWhiteSpace(mapping.SkippedFolderPath))
        {
            return mapping.SkippedFolderPath!;
        }

        return Path.Combine(GetEffectivePath(mapping), SkippedFolderName);
    }

    public static IReadOnlyList<string> GetManagedFolderPaths(LibraryIngestFolderMapping mapping)
    {
        return
        [
            Path.GetFullPath(ResolveCompletedFolderPath(mapping)),
            Path.GetFullPath(ResolveConflictFolderPath(mapping)),
            Path.GetFullPath(ResolveSkippedFolderPath(mapping))
        ];
    }

    /// <summary>
    /// Where a source file should be organised under a managed folder. The file keeps
    /// the path it has relative to the effective path; a file outside it, or directly
    /// in it, goes into the managed folder's root.
    /// </summary>
    public static string ResolveManagedFolderTarget(
        string sourcePath,
        LibraryIngestFolderMapping mapping,
        string managedFolderRoot)
    {
        var sourceDirectory = Path.GetDirectoryName(Path.GetFullPath(sourcePath));
        if (string.IsNullOrEmpty(sourceDirectory))
        {
            return managedFolderRoot;
        }

        var effectivePath = Path.GetFullPath(GetEffectivePath(mapping));
        var relative = Path.GetRelativePath(effectivePath, sourceDirectory);
        // Trace with effective path /ingest: /ingest/a/b/x.cbz gives a/b and target root/a/b;
        // /ingest/x.cbz gives . and /other/x.cbz gives ../other, both landing in the root. A
        // folder named ..x is kept, since only .. plus a separator escapes; a rooted result comes
        // from paths on different drives.
        if (relative == "."
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relative == ".."
            || Path.IsPathRooted(relative))
        {
            return managedFolderRoot;
        }

        return Path.Combine(managedFolderRoot, relative);
    }

    public static bool IsLooseImageFile(string path)
    {
        return LooseImageExtensions.Contains(Path.GetExtension(path ?? string.Empty));
    }

    public static string BuildUniqueDestinationPath(string folder, string fileName)
    {
        var candidatePath = Path.Combine(folder, fileName);
        if (!File.Exists(candidatePath))
        {
            return candidatePath;
        }

        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        // On a clash the name gets a Unix-seconds stamp, x.cbz becoming x_<seconds>.cbz, then
        // x_<seconds>_1.cbz, x_<seconds>_2.cbz and so on until no file exists there.
        var stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        candidatePath = Path.Combine(folder, $"{baseName}_{stamp}{extension}");
        var attempt = 1;
        while (File.Exists(candidatePath))
        {
            candidatePath = Path.Combine(folder, $"{baseName}_{stamp}_{attempt}{extension}");
            attempt++;
        }

        return candidatePath;
    }

    public static string MoveFileIntoFolder(string sourcePath, string folder)
    {
        // File.Move does not create missing folders, so the target folder and any missing parents
        // are created first; this does nothing if it already exists.
        Directory.CreateDirectory(folder);
        var destinationPath = BuildUniqueDestinationPath(folder, Path.GetFileName(sourcePath));
        File.Move(sourcePath, destinationPath);
        return destinationPath;
    }

    public static string MoveIntoManagedFolder(string sourcePath, LibraryIngestFolderMapping mapping, string managedFolderRoot)
    {
        var folder = ResolveManagedFolderTarget(sourcePath, mapping, managedFolderRoot);
        return MoveFileIntoFolder(sourcePath, folder);
    }

    /// <summary>True when <paramref name="path"/> sits inside (or is) <paramref name="folder"/>.</summary>
    public static bool IsPathUnder(string path, string folder)
    {
        // Trimming trailing separators lets /a/ equal /a, and appending a separator before
        // StartsWith keeps /ab from counting as under /a; comparison is ordinal, so case matters.
        var normalizedFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var normalizedPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return normalizedPath.Equals(normalizedFolder, StringComparison.Ordinal)
            || normalizedPath.StartsWith(normalizedFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Removes <paramref name="startFolder"/> and its ancestors while they are empty,
    /// stopping at the ingest root or at any managed organisation folder. Used after a
    /// file has been moved out of the candidate set so empty shell folders are not
    /// left behind in the ingest source.
    /// </summary>
    public static IReadOnlyList<string> PruneEmptyFoldersUpToRoot(
        string startFolder,
        string ingestRoot,
        IReadOnlyList<string> managedFolders)
    {
        var removed = new List<string>();
        var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ingestRoot));
        // A blank start folder leaves current null, so nothing is removed and an empty list is
        // returned.
        var current = string.IsNullOrWhiteSpace(startFolder) ? null : Path.GetFullPath(startFolder);

        while (!string.IsNullOrEmpty(current))
        {
            var normalized = Path.TrimEndingDirectorySeparator(current);
            // Stops at the ingest root itself, at anything outside it, and inside any managed
            // folder, so none of those is ever deleted.
            if (normalized.Equals(normalizedRoot, StringComparison.Ordinal)
                || !IsPathUnder(normalized, normalizedRoot)
                || managedFolders.Any(managed => IsPathUnder(normalized, managed)))
            {
                break;
            }

            // The parent is taken before deleting; a missing folder is skipped while the walk
            // still climbs. Example: start /in/a/b with root /in deletes b, then a if now empty,
            // and stops at /in.
            var parent = Path.GetDirectoryName(normalized);
            if (Directory.Exists(normalized))
            {
                if (Directory.EnumerateFileSystemEntries(normalized).Any())
                {
                    break;
                }

                Directory.Delete(normalized, recursive: false);
                removed.Add(normalized);
            }

            current = parent;
        }

        return removed;
    }
}
