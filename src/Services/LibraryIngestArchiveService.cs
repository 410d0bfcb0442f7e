/*
 * Extracts comic and book archives into a directory, finds archives that only wrap other archives,
 * repacks a directory as a CBZ and spot-checks a CBZ. The format is read from the file's first
 * bytes, falling back to the extension, and decides the path: ZIPs go through
 * System.IO.Compression, and everything else goes through SharpCompress. SharpCompress archives
 * are then read front to back for solid or 7z archives and entry by entry otherwise. Every
 * extraction path resolves each entry under the destination root, skips entries that would land
 * outside it, and reports (done, total) after each written file. The two static extension tables
 * are the only shared state and are only read.
 */
using System.Buffers;
using System.IO.Compression;
using Serilog;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Handles archive extraction, container detection, and CBZ reassembly.
/// Uses SharpCompress for RAR/7z/TAR.GZ and System.IO.Compression for ZIP.
/// </summary>
public sealed class LibraryIngestArchiveService
{
    /// <summary>
    /// Used to gate the outer file's extension in container detection, to classify inner entries
    /// and to find embedded archives, so an outer file with an extension missing here, such as
    /// .tar, is never reported as a container.
    /// </summary>
    private static readonly string[] ArchiveExtensions =
        // Archive extensions that may exist inside extracted content.
        { ".cbz", ".zip", ".rar", ".cbr", ".7z", ".cb7" };

    /// <summary>
    /// Compared with the leading dot, as Path.GetExtension returns it, and case-insensitively, so
    /// ".JPG" matches ".jpg".
    /// </summary>
    private static readonly string[] ImageExtensions =
        // Image extensions used to identify likely page files inside a ZIP.
        { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".tiff", ".tif", ".avif" };

    /// <summary>
    /// Extract an archive file to a destination directory.
    /// Supports CBZ, ZIP, CBR, RAR, CB7, 7Z, TAR, TAR.GZ, TGZ.
    /// </summary>
    public async Task ExtractArchiveAsync(string archivePath, string destinationPath, CancellationToken cancellationToken = default, Action<int, int>? onEntryExtracted = null)
    {
        // Arguments and file existence are checked before anything is created, so a bad call
        // leaves no empty destination folder behind.
        if (string.IsNullOrWhiteSpace(archivePath))
            throw new ArgumentException("Archive path is required.", nameof(archivePath));
        if (string.IsNullOrWhiteSpace(destinationPath))
            throw new ArgumentException("Destination path is required.", nameof(destinationPath));

        if (!File.Exists(archivePath))
            throw new FileNotFoundException($"Archive file not found: {archivePath}");

        Directory.CreateDirectory(destinationPath);

        // Routing goes by content, so a ".cbr" file that is really a ZIP is opened with
        // ZipArchive.
        var format = await DetectFormatAsync(archivePath, cancellationToken);

        if (format == ArchiveFormat.Zip)
        {
            await ExtractZipAsync(archivePath, destinationPath, cancellationToken, onEntryExtracted);
            return;
        }

        // For non-ZIP, use SharpCompress.
        await ExtractSharpCompressAsync(archivePath, destinationPath, cancellationToken, onEntryExtracted);
    }

    /// <summary>
    /// Detect archive format by reading the file header bytes.
    /// Returns ZIP for ZIP/CBZ files regardless of extension (extensions can lie).
    /// </summary>
    private static async Task<ArchiveFormat> DetectFormatAsync(string archivePath, CancellationToken cancellationToken)
    {
        try
        {
            // Only eight header bytes are needed, which is why the stream buffer is also eight
            // bytes.
            var header = new byte[8];
            await using var stream = new FileStream(
                archivePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 8,
                useAsync: true);

            // With throwOnEndOfStream false, a file shorter than eight bytes returns a smaller
            // count, so each signature check below first guards on how many bytes were read.
            var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken);

            // Example: a normal ZIP begins 50 4B 03 04, which passes; the 05 06 and 07 08 pairs
            // cover the other header kinds accepted here.
            if (read >= 4)
            {
                // Standard local/empty/spanned signatures.
                if (header[0] == 0x50 && header[1] == 0x4B &&
                    (header[2] is 0x03 or 0x05 or 0x07) && header[3] is 0x04 or 0x06 or 0x08)
                {
                    return ArchiveFormat.Zip;
                }
            }

            // 7z: 37 7A BC AF 27 1C
            if (read >= 6 &&
                header[0] == 0x37 && header[1] == 0x7A && header[2] == 0xBC &&
                header[3] == 0xAF && header[4] == 0x27 && header[5] == 0x1C)
            {
                // 7z and RAR both map to Other whatever their extension says, so they always go to
                // SharpCompress.
                return ArchiveFormat.Other;
            }

            // RAR: 52 61 72 21 1A 07 (Rar!)
            if (read >= 7 &&
                header[0] == 0x52 && header[1] == 0x61 && header[2] == 0x72 &&
                header[3] == 0x21 && header[4] == 0x1A && header[5] == 0x07)
            {
                return ArchiveFormat.Other;
            }
        }
        catch (IOException)
        {
            // Fall back to extension check if file is unreadable
        }

        // Reached when no signature matched or an IOException occurred; cancellation is not an
        // IOException and still propagates. Only .zip and .cbz fall back to ZIP, so an
        // unrecognised ".cbz" is still handed to ZipArchive.
        var extension = Path.GetExtension(archivePath).ToLowerInvariant();
        return extension is ".zip" or ".cbz" ? ArchiveFormat.Zip : ArchiveFormat.Other;
    }

    /// <summary>
    /// Selects only which library handles the archive, not the exact container type.
    /// </summary>
    private enum ArchiveFormat
    {
        Zip,
        Other
    }

    private async Task ExtractZipAsync(string archivePath, string destinationPath, CancellationToken cancellationToken, Action<int, int>? onEntryExtracted = null)
    {
        // ZipArchive is read synchronously here, so the work runs on the thread pool; the token
        // passed to Task.Run only stops it from starting, and the loop checks it per entry.
        await Task.Run(() =>
        {
            using var fileStream = File.OpenRead(archivePath);
            using var archive = new ZipArchive(fileStream, ZipArchiveMode.Read, leaveOpen: false);

            var destinationRoot = Path.GetFullPath(destinationPath);
            // The trailing separator stops a sibling such as "C:\out2\x" from passing a prefix
            // check against "C:\out".
            var rootWithSeparator = Path.EndsInDirectorySeparator(destinationRoot)
                ? destinationRoot
                : destinationRoot + Path.DirectorySeparatorChar;

            // Pre-count file entries for progress reporting
            var totalEntries = archive.Entries.Count(entry => !string.IsNullOrWhiteSpace(entry.Name));
            var done = 0;

            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Directory entries have an empty Name because their FullName ends with a slash.
                if (string.IsNullOrWhiteSpace(entry.Name))
                {
                    // Directory entry - skip
                    continue;
                }

                // Zip path traversal protection.
                var outputPath = Path.GetFullPath(Path.Combine(destinationPath, entry.FullName));
                // Ordinal comparison is case-sensitive, so the root must be spelled exactly as
                // GetFullPath returned it.
                if (!outputPath.StartsWith(rootWithSeparator, StringComparison.Ordinal))
                    continue;

                var dir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                // Overwrite is on, so when two entries share a path, the later one replaces the
                // earlier.
                entry.ExtractToFile(outputPath, overwrite: true);
                // Invoked on a thread-pool thread, so the callback must not assume the caller's
                // context.
                onEntryExtracted?.Invoke(++done, totalEntries);
            }
        }, cancellationToken);
    }

    private async Task ExtractSharpCompressAsync(string archivePath, string destinationPath, CancellationToken cancellationToken, Action<int, int>? onEntryExtracted = null)
    {
        await using var stream = new FileStream(
            archivePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 65536,
            useAsync: true);

        // ArchiveFactory identifies the format from the stream content, not from the file name.
        await using var archive = await ArchiveFactory.OpenAsyncArchive(stream, cancellationToken: cancellationToken);
        var isSolid = await archive.IsSolidAsync();

        // Solid archives compress their entries as one continuous stream, so they and all 7z
        // archives go through a forward-only reader.
        if (RequiresSequentialExtraction(isSolid, archive.Type))
        {
            await ExtractSequentialAsync(archive, destinationPath, cancellationToken, onEntryExtracted);
            return;
        }

        await ExtractByEntryAsync(archive, destinationPath, cancellationToken, onEntryExtracted);
    }

    /// <summary>
    /// Makes a full pass over the entries, so callers run it only when a progress callback exists.
    /// </summary>
    private static async Task<int> CountFileEntriesAsync(IAsyncArchive archive, CancellationToken cancellationToken)
    {
        var total = 0;
        await foreach (var entry in archive.EntriesAsync.WithCancellation(cancellationToken))
        {
            if (!entry.IsDirectory && !string.IsNullOrWhiteSpace(entry.Key))
                total++;
        }
        return total;
    }

    /// <summary>
    /// Example: a non-solid RAR gives false and is extracted per entry, while a non-solid 7z gives
    /// true and is read sequentially.
    /// </summary>
    internal static bool RequiresSequentialExtraction(bool isSolid, ArchiveType type) =>
        isSolid || type == ArchiveType.SevenZip;

    private static async Task ExtractSequentialAsync(IAsyncArchive archive, string destinationPath, CancellationToken cancellationToken, Action<int, int>? onEntryExtracted = null)
    {
        var destinationRoot = Path.GetFullPath(destinationPath);
        var total = onEntryExtracted is not null ? await CountFileEntriesAsync(archive, cancellationToken) : 0;
        var done = 0;
        // The reader yields entries only in stored order, and each entry's data must be consumed
        // before moving to the next.
        await using var reader = await archive.ExtractAllEntriesAsync();

        while (await reader.MoveToNextEntryAsync())
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (reader.Entry.IsDirectory)
                continue;

            // Entries with blank keys or keys that escape the root come back null and are skipped.
            var outputPath = ResolveEntryOutputPath(reader.Entry.Key, destinationPath, destinationRoot);
            if (outputPath is null)
                continue;

            // Both streams are disposed at the end of each iteration, before the reader advances
            // to the next entry.
            await using var entryStream = await reader.OpenEntryStreamAsync();
            // File.Create truncates any existing file, matching the overwrite behaviour of the
            // other paths.
            await using var outputStream = File.Create(outputPath);
            await entryStream.CopyToAsync(outputStream, cancellationToken);
            onEntryExtracted?.Invoke(++done, total);
        }

    }

    private static async Task ExtractByEntryAsync(IAsyncArchive archive, string destinationPath, CancellationToken cancellationToken, Action<int, int>? onEntryExtracted = null)
    {
        var destinationRoot = Path.GetFullPath(destinationPath);
        var total = onEntryExtracted is not null ? await CountFileEntriesAsync(archive, cancellationToken) : 0;
        var done = 0;

        // Cancellation is observed through the enumeration and through WriteToFileAsync rather
        // than by an explicit check.
        await foreach (var entry in archive.EntriesAsync.WithCancellation(cancellationToken))
        {
            if (entry.IsDirectory)
                continue;

            var outputPath = ResolveEntryOutputPath(entry.Key, destinationPath, destinationRoot);
            if (outputPath is null)
                continue;

            await entry.WriteToFileAsync(outputPath, new ExtractionOptions { Overwrite = true }, cancellationToken);
            onEntryExtracted?.Invoke(++done, total);
        }
    }

    /// <summary>
    /// Returns a full output path under the root, or null for blank or escaping keys, and creates
    /// the parent folders as a side effect so callers can write immediately.
    /// </summary>
    private static string? ResolveEntryOutputPath(string? key, string destinationPath, string destinationRoot)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;

        // Example: the key "ch1\p01.jpg" becomes "ch1/p01.jpg", and "/abs/x" loses its leading
        // slash so Path.Combine cannot treat it as rooted.
        var relative = key.Replace('\\', '/').TrimStart('/');
        var outputPath = Path.GetFullPath(Path.Combine(destinationPath, relative));
        var rootWithSeparator = Path.EndsInDirectorySeparator(destinationRoot)
            ? destinationRoot
            : destinationRoot + Path.DirectorySeparatorChar;
        // Example: "..\..\evil.txt" normalises to "../../evil.txt", resolves above the root and
        // returns null.
        if (!outputPath.StartsWith(rootWithSeparator, StringComparison.Ordinal))
            return null;

        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        return outputPath;
    }

    /// <summary>
    /// Check if an archive contains other archives inside (a "container archive").
    /// Container archives hold sub-archives (e.g., a ZIP holding RARs).
    /// </summary>
    public async Task<bool> IsContainerArchiveAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // A file counts as a container only when the name list is non-empty.
        var entryNames = await GetContainerEntryNamesAsync(filePath, cancellationToken);
        return entryNames.Count > 0;
    }

    /// <summary>
    /// List the archive entry names found inside a container archive.
    /// Returns empty list if the file has no inner archives.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetContainerEntryNamesAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // A missing file or a blank path yields an empty list instead of an exception.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return Array.Empty<string>();

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (!ArchiveExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            return Array.Empty<string>();

        // The bare catch turns any failure, including corruption and cancellation, into an empty
        // list.
        try
        {
            // Check if ZIP - early exit on first image entry (minor optimization for pages)
            var format = await DetectFormatAsync(filePath, cancellationToken);
            if (format == ArchiveFormat.Zip)
            {
                // Filled inside the Task.Run lambda and read only after it has been awaited.
                var archiveNames = new List<string>();

                // Run in thread pool to avoid blocking async context
                var hasImages = false;
                await Task.Run(() =>
                {
                    using var fileStream = File.OpenRead(filePath);
                    using var archive = new ZipArchive(fileStream, ZipArchiveMode.Read, leaveOpen: false);

                    foreach (var entry in archive.Entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (string.IsNullOrWhiteSpace(entry.Name))
                            continue;

                        var entryExt = Path.GetExtension(entry.Name);
                        if (IsImageExtension(entryExt))
                        {
                            hasImages = true;
                            // This return leaves only the lambda; hasImages then forces an empty
                            // result.
                            return; // Early exit - real page archive with loose images
                        }

                        if (IsArchiveExtension(entryExt))
                        {
                            // entry.Name has no folder part, so nested inner archives are reported
                            // by file name only.
                            archiveNames.Add(entry.Name);
                        }
                    }
                }, cancellationToken);

                // Example: a ZIP holding "a.cbr" and "b.cbr" returns both names, but adding
                // "cover.jpg" anywhere in it returns an empty list.
                return hasImages || archiveNames.Count == 0
                    ? Array.Empty<string>()
                    : archiveNames;
            }

            // For non-ZIP, use SharpCompress async factory and classify files by extension.
            await using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 65536,
                useAsync: true);

            await using var archive = await ArchiveFactory.OpenAsyncArchive(stream, cancellationToken: cancellationToken);

            var foundArchiveNames = new List<string>();

            await foreach (var entry in archive.EntriesAsync.WithCancellation(cancellationToken))
            {
                if (entry.IsDirectory || string.IsNullOrWhiteSpace(entry.Key))
                    continue;

                // Keys may carry folders with either slash, so they are normalised before the file
                // name is taken.
                var fileName = Path.GetFileName(entry.Key.Replace('\\', '/'));
                if (string.IsNullOrWhiteSpace(fileName))
                    continue;

                var entryExt = Path.GetExtension(fileName);
                // Returning inside the loop still disposes the archive and the stream through
                // their await using declarations.
                if (IsImageExtension(entryExt))
                    return Array.Empty<string>(); // Real page archive

                if (IsArchiveExtension(entryExt))
                {
                    foundArchiveNames.Add(fileName);
                }
            }

            return foundArchiveNames.Count > 0 ? foundArchiveNames : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    // Keep sync versions for compatibility

    /// <summary>
    /// Synchronous container check; always returns false.
    /// </summary>
    public bool IsContainerArchive(string filePath) => false;

    /// <summary>
    /// List the archive files found anywhere under an extracted directory,
    /// sorted case-insensitively.
    /// </summary>
    public IReadOnlyList<string> GetEmbeddedArchives(string extractedRootPath)
    {
        // A missing or blank root yields an empty list, not an exception.
        if (string.IsNullOrWhiteSpace(extractedRootPath) || !Directory.Exists(extractedRootPath))
            return Array.Empty<string>();

        // Searches nested folders too and returns full paths, ordered ignoring case.
        return Directory.EnumerateFiles(extractedRootPath, "*", System.IO.SearchOption.AllDirectories)
            .Where(path => IsArchiveExtension(Path.GetExtension(path)))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Recursively zip a staging directory into a sorted CBZ.
    /// Entries sorted case-insensitively, written in zip order.
    /// </summary>
    public async Task RebuildCbzAsync(
        string sourceDirectory,
        string outputCbzPath,
        CancellationToken cancellationToken = default)
    {
        // The source is checked first, so no output folder or deletion happens for a bad source.
        if (string.IsNullOrWhiteSpace(sourceDirectory) || !Directory.Exists(sourceDirectory))
            throw new DirectoryNotFoundException($"Source directory '{sourceDirectory}' does not exist.");

        if (string.IsNullOrWhiteSpace(outputCbzPath))
            throw new ArgumentException("Output CBZ path is required.", nameof(outputCbzPath));

        // Ensure output directory exists
        var outputDir = Path.GetDirectoryName(outputCbzPath);
        if (!string.IsNullOrWhiteSpace(outputDir))
            Directory.CreateDirectory(outputDir);

        // Remove existing file if present
        if (File.Exists(outputCbzPath))
            File.Delete(outputCbzPath);

        // Collect all files recursively, sorted case-insensitive
        var allFiles = Directory
            .EnumerateFiles(sourceDirectory, "*", System.IO.SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Create ZIP archive with Optimal compression
        await using var outputStream = new FileStream(
            outputCbzPath,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None);
        // FileMode.CreateNew fails on an existing file, which is why any old output is deleted
        // first. The archive is declared after the stream, so it is disposed first and writes the
        // ZIP's central directory before the file closes.
        using var archive = new ZipArchive(outputStream, ZipArchiveMode.Create, leaveOpen: false);

        // The file list was materialised before the output was created, so the new CBZ is not
        // added to itself. Sorting uses full paths ordinally, so "Ch10/p.jpg" comes before
        // "Ch2/p.jpg".
        foreach (var filePath in allFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Get relative path from source directory (portable separators)
            var relativePath = Path.GetRelativePath(sourceDirectory, filePath)
                .Replace(Path.DirectorySeparatorChar, '/');

            // Add entry to zip
            archive.CreateEntryFromFile(filePath, relativePath, CompressionLevel.Optimal);
        }
    }

    /// <summary>
    /// Validate a CBZ archive by opening it, decompressing the first image entry,
    /// and checking that it yields data. Returns false if corrupted.
    /// </summary>
    public bool ValidateCbzArchive(string cbzPath)
    {
        if (string.IsNullOrWhiteSpace(cbzPath) || !File.Exists(cbzPath))
            return false;

        var fileInfo = new FileInfo(cbzPath);
        if (fileInfo.Length < 22)
            return false; // Empty ZIP (end of central directory record size = 22)

        try
        {
            using var fileStream = File.OpenRead(cbzPath);
            using var archive = new ZipArchive(fileStream, ZipArchiveMode.Read, leaveOpen: false);

            // Find first image entry
            var imageEntries = archive.Entries
                .Where(e => IsImageExtension(Path.GetExtension(e.Name)))
                .ToList();

            if (imageEntries.Count == 0)
                return false; // No images = corrupted

            // Decompress the first image and make sure some bytes come out.
            var firstImage = imageEntries[0];
            // Opening and reading the entry starts decompression, so a damaged compressed stream
            // throws here and lands in the catch.
            using var stream = firstImage.Open();
            var header = new byte[4];
            // Read may return fewer than four bytes; any positive count passes, while a
            // zero-length image returns false.
            var read = stream.Read(header, 0, header.Length);
            return read > 0;
        }
        catch
        {
            return false; // Any error = corrupted
        }
    }

    /// <summary>
    /// Blank input, such as the empty extension of a name without a dot, is rejected before the
    /// lookup.
    /// </summary>
    private static bool IsArchiveExtension(string ext) =>
        !string.IsNullOrWhiteSpace(ext) && ArchiveExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);

    private static bool IsImageExtension(string ext) =>
        !string.IsNullOrWhiteSpace(ext) && ImageExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
}
