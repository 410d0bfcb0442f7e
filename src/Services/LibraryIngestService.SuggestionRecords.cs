/*
 * Nested immutable records that carry the ingest service's results: series match suggestions, a
 * page of queued decisions with their evidence, and the outputs of the mapping and staging steps.
 */
using System.IO.Compression;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using SharpCompress.Archives;
using SharpCompress.Common;
using SkiaSharp;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    /// <summary>
    /// Both series ids are nullable and FolderName defaults to null, so a suggestion may carry
    /// either id, both, or neither.
    /// </summary>
    public sealed record IngestSeriesSuggestion(string Source, string Name, double Score, int? KavitaSeriesId, int? MangaBakaSeriesId, string FolderName = null);
    public sealed record IngestDecisionQueuePage(
        IReadOnlyList<IngestDecisionQueueBuilder.IngestDecision> Decisions,
        IReadOnlyDictionary<string, IReadOnlyList<IngestBrowseItem>> EvidenceByDecisionKey)
    {
        /// <summary>
        /// Recomputed on every access by summing RippleCount across Decisions, so an empty page
        /// gives 0 and counts 2 and 3 give 5.
        /// </summary>
        public int RippleTotal => Decisions.Sum(static decision => decision.RippleCount);
    }

    private sealed record MappingStageResult(
        int DiscoveredCount,
        int PrunedCount,
        LibraryIngestVolumeMonitor.VolumeVerdict Verdict);

    private sealed partial record StagingDiagnostics(
        IngestParserDiagnostics Diagnostics,
        IReadOnlyList<string> EmbeddedArchiveNames);
}
