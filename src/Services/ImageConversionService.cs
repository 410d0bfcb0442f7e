/*
 * Carries the outcome of converting one image to WebP, with byte sizes and failure flags, plus an
 * exception type that signals conversion cannot run at all.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Options;
using SkiaSharp;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Result of converting a local image file to WebP for Kavita upload/server storage.
/// </summary>
public sealed record ImageConversionResult(
    bool IsSuccess,
    long OriginalBytes,
    long ConvertedBytes,
    bool WasAlreadyWebP,
    string? Error,
    bool IsInfrastructureFailure = false,
    bool ExceedsWebPLimit = false);

public sealed class ImageConversionUnavailableException : Exception
{
    public ImageConversionUnavailableException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Pairs a conversion outcome with the input and output paths it applies to.
/// </summary>
public sealed record ImageBatchConversionResult(string SourcePath, string OutputPath, ImageConversionResult Conversion);
