/*
 * Pairs a Kavita series id with an optional matched volume id and the source of that match.
 */
using System.Text.Json;
using System.Threading.Channels;
using KavitaDiscordWeb.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;

namespace KavitaDiscordWeb.Services;

public sealed record CvDumpResolution(
    int KavitaSeriesId,
    int? VolumeId,
    CvDumpMatchSource Source)
{
    /// <summary>
    /// Null, zero and negative volume ids all count as no match; only a positive id does.
    /// </summary>
    public bool HasMatch => VolumeId is > 0;
}
