using System.Buffers;
using System.Runtime.Versioning;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    /// <summary>
    /// One file inside a container archive, with its proposed name and the volume and
    /// chapter read for it.
    /// </summary>
    public sealed record ContainerEmbeddedFile(
        string RawName,
        string ProposedName,
        string? Volume = null,
        string? Chapter = null,
        bool IsOverridden = false,
        bool CollidesWithSibling = false);
}
