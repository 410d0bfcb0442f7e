using SkiaSharp;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Converts individual image files to WebP with SkiaSharp.
/// </summary>
public sealed class LibraryIngestImageConversionService
{
    /// <summary>Extensions the converter can decode and re-save as WebP.</summary>
    private static readonly string[] ConvertibleExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp"];

    /// <summary>
    /// WebP's hard limit: the container header stores canvas dimensions in 14 bits,
    /// so neither edge may exceed 16383px. Anything larger cannot be encoded and must be kept verbatim.
    /// </summary>
    internal const int MaxWebPDimension = 16383;

    /// <summary>True when either edge is beyond WebP's 16383px canvas limit.</summary>
    internal static bool ExceedsWebPDimensionLimit(int width, int height)
        => width > MaxWebPDimension || height > MaxWebPDimension;

    /// <summary>
    /// Returns true when <paramref name="path"/> is already a WebP file.
    /// </summary>
    public bool IsWebPFile(string path)
    {
        // A null path is treated as empty and yields false. The extension match ignores case.
        var ext = Path.GetExtension(path ?? string.Empty);
        return string.Equals(ext, ".webp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true when <paramref name="path"/> has an extension the converter can decode.
    /// </summary>
    public bool IsConvertibleImage(string path)
    {
        var ext = Path.GetExtension(path ?? string.Empty);
        return ConvertibleExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes <paramref name="sourcePath"/> as a WebP file at <paramref name="outputPath"/>.
    /// When the source is already a .webp file, the file is copied without re-encoding.
    /// </summary>
    public Task<ImageConversionResult> ConvertToWebPAsync(
        string sourcePath,
        string outputPath,
        int quality,
        CancellationToken cancellationToken = default)
    {
        // A missing or blank source yields a failure result rather than an exception. All work in
        // this method runs synchronously before the completed task is returned.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return Task.FromResult(new ImageConversionResult(
                IsSuccess: false,
                OriginalBytes: 0L,
                ConvertedBytes: 0L,
                WasAlreadyWebP: false,
                Error: "Source image does not exist.",
                IsInfrastructureFailure: false,
                ExceedsWebPLimit: false));
        }

        // Any exception below is turned into a failure result and never propagates, including the
        // throw when SKCodec.Create returns null. That path reports
        // IsInfrastructureFailure only if the exception chain says so.
        try
        {
            var sourceInfo = new FileInfo(sourcePath);
            // If the file vanishes after the existence check, its size is recorded as 0.
            var originalBytes = sourceInfo.Exists ? sourceInfo.Length : 0L;

            var outputDir = Path.GetDirectoryName(outputPath);
            // A bare file name has no directory part, and Directory.CreateDirectory throws on an
            // empty path, so it is skipped.
            if (!string.IsNullOrWhiteSpace(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            // WebP sources are copied byte for byte and skip the dimension check. ConvertedBytes
            // then equals OriginalBytes, so ShouldPreferConverted returns false for them.
            if (IsWebPFile(sourcePath))
            {
                File.Copy(sourcePath, outputPath, overwrite: true);
                var copiedBytes = new FileInfo(outputPath).Length;
                return Task.FromResult(new ImageConversionResult(
                    IsSuccess: true,
                    OriginalBytes: originalBytes,
                    ConvertedBytes: copiedBytes,
                    WasAlreadyWebP: true,
                    Error: null,
                    IsInfrastructureFailure: false,
                    ExceedsWebPLimit: false));
            }

            // SKData must outlive the codec built on it. The using declarations dispose in reverse
            // order, so the codec goes first.
            using var data = SKData.Create(sourcePath);

            // Check the source dimensions before decoding: images beyond the WebP canvas
            // limit are reported as unsupported sources and the original is kept.
            using var codec = SKCodec.Create(data)
                ?? throw new InvalidOperationException("SkiaSharp could not decode the source image.");

            // The codec reads only the header, so an oversized page is rejected before a full
            // pixel buffer is allocated. For example, a 1200x20000 strip fails on height because
            // 20000 exceeds 16383, and the original is kept.
            if (ExceedsWebPDimensionLimit(codec.Info.Width, codec.Info.Height))
            {
                return Task.FromResult(new ImageConversionResult(
                    IsSuccess: false,
                    OriginalBytes: originalBytes,
                    ConvertedBytes: 0L,
                    WasAlreadyWebP: false,
                    Error: $"Image is {codec.Info.Width}x{codec.Info.Height}; WebP cannot encode either " +
                        $"dimension beyond {MaxWebPDimension}px. Keeping the original image.",
                    IsInfrastructureFailure: false,
                    ExceedsWebPLimit: true));
            }

            using var bitmap = SKBitmap.Decode(codec);
            if (bitmap is null)
            {
                return Task.FromResult(new ImageConversionResult(
                    IsSuccess: false,
                    OriginalBytes: originalBytes,
                    ConvertedBytes: 0L,
                    WasAlreadyWebP: false,
                    Error: "SkiaSharp could not decode the source image's pixel data.",
                    IsInfrastructureFailure: false,
                    ExceedsWebPLimit: false));
            }

            using var image = SKImage.FromBitmap(bitmap);
            if (image is null)
            {
                return Task.FromResult(new ImageConversionResult(
                    IsSuccess: false,
                    OriginalBytes: originalBytes,
                    ConvertedBytes: 0L,
                    WasAlreadyWebP: false,
                    Error: "SkiaSharp could not build an image from the decoded bitmap.",
                    IsInfrastructureFailure: false,
                    ExceedsWebPLimit: false));
            }

            // Quality is clamped, so 150 becomes 100 and -5 becomes 0.
            using var encoded = image.Encode(SKEncodedImageFormat.Webp, Math.Clamp(quality, 0, 100));
            if (encoded is null)
            {
                return Task.FromResult(new ImageConversionResult(
                    IsSuccess: false,
                    OriginalBytes: originalBytes,
                    ConvertedBytes: 0L,
                    WasAlreadyWebP: false,
                    Error: $"The WebP encoder rejected this {image.Width}x{image.Height} image.",
                    IsInfrastructureFailure: false,
                    ExceedsWebPLimit: false));
            }

            // FileMode.Create truncates any existing output. The stream is closed before the size
            // is read, so the length includes every written byte.
            using (var stream = File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                encoded.SaveTo(stream);
            }

            var convertedBytes = new FileInfo(outputPath).Length;
            return Task.FromResult(new ImageConversionResult(
                IsSuccess: true,
                OriginalBytes: originalBytes,
                ConvertedBytes: convertedBytes,
                WasAlreadyWebP: false,
                Error: null,
                IsInfrastructureFailure: false,
                ExceedsWebPLimit: false));
        }
        catch (Exception ex)
        {
            // OriginalBytes is reported as 0 here even if the source size was already read, so
            // byte totals from failed pages count nothing.
            return Task.FromResult(new ImageConversionResult(
                IsSuccess: false,
                OriginalBytes: 0L,
                ConvertedBytes: 0L,
                WasAlreadyWebP: false,
                Error: ex.Message,
                IsInfrastructureFailure: IsInfrastructureUnavailable(ex),
                ExceedsWebPLimit: false));
        }
    }

    /// <summary>
    /// True when an exception (or its inner exceptions) indicates that native SkiaSharp
    /// support could not be loaded on this host.
    /// </summary>
    internal static bool IsInfrastructureUnavailable(Exception exception)
    {
        // A failed static initializer wraps the real cause, so the whole InnerException chain is
        // checked, not just the outer exception.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is DllNotFoundException || current is TypeInitializationException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Converts many images concurrently, preserving input order in the result list.
    /// </summary>
    public async Task<IReadOnlyList<ImageBatchConversionResult>> ProcessImageBatchAsync(
        IEnumerable<(string SourcePath, string OutputPath)> files,
        int quality,
        CancellationToken cancellationToken = default,
        Action<int, int>? onPageConverted = null)
    {
        var fileList = files.ToList();
        // Each worker writes only its own slot, so results keep input order without locking.
        var results = new ImageBatchConversionResult[fileList.Count];
        var done = 0;

        // Cancelling the token stops scheduling further pages and throws
        // OperationCanceledException instead of returning partial results.
        await Parallel.ForEachAsync(
            Enumerable.Range(0, fileList.Count),
            cancellationToken,
            async (index, ct) =>
            {
                var (sourcePath, outputPath) = fileList[index];
                var result = await ConvertToWebPAsync(sourcePath, outputPath, quality, ct);
                results[index] = new ImageBatchConversionResult(sourcePath, outputPath, result);
                // This callback can run concurrently on several threads. Interlocked gives each
                // call a distinct count from 1 to N, but calls may arrive out of order.
                onPageConverted?.Invoke(Interlocked.Increment(ref done), fileList.Count);
            });

        return results;
    }

    /// <summary>
    /// Returns true when WebP saves at least <paramref name="minSavingsPct"/> percent
    /// (floored at 0) versus the original bytes, i.e. the converted copy is the better
    /// storage choice.
    /// </summary>
    public bool ShouldPreferConverted(long originalBytes, long convertedBytes, decimal minSavingsPct)
    {
        // Unknown or empty sizes never favour the converted copy.
        if (originalBytes <= 0L || convertedBytes <= 0L)
        {
            return false;
        }

        if (convertedBytes >= originalBytes)
        {
            return false;
        }

        var saved = originalBytes - convertedBytes;
        // Decimal keeps fractions. For example, 1000 bytes down to 850 saves 150, which is 15%.
        // That passes a 10% minimum and fails a 20% one.
        var savedPct = (decimal)saved * 100m / originalBytes;
        // A negative minimum is floored at 0, so any strictly smaller output qualifies.
        return savedPct >= Math.Max(0m, minSavingsPct);
    }
}
