using System.Reflection;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Resolves the application's version once per process and exposes it as the single source of truth
/// for every surface that reports it: the admin console, outbound HTTP `User-Agent` headers, and
/// support diagnostics.
/// </summary>
/// <remarks>
/// `InformationalVersion` rather than `AssemblyVersion`: the MSBuild SDK writes a 4-part
/// `AssemblyVersion` (`0.6.4.0`) that never agrees with the 3-part form the admin console displays,
/// so anything that compared the two or embedded the numeric one as a build id contradicted itself.
/// `InformationalVersion` is the one value that round-trips unchanged from the MSBuild property.
/// </remarks>
public sealed class AppVersionService
{
    /// <summary>The public project page attributed in every version-bearing User-Agent.</summary>
    public const string ProjectHomepageUrl = "https://zentevel.com/projects/marginalia/";

    /// <summary>Full human-readable version, e.g. <c>0.6.4</c> or <c>0.6.5-dev.1</c>.</summary>
    public string Version { get; }

    /// <summary>
    /// MSBuild's full version, including any pre-release tag and commit metadata the way SemVer
    /// spells it, e.g. <c>0.6.4+a1b2c3d</c> or <c>0.0.0-dev</c> for an unstamped build.
    /// </summary>
    public string InformationalVersion { get; }

    /// <summary>
    /// The SemVer build-metadata component (the commit sha), when present. This is the value that
    /// answers "which build is this actually running" — distinct from the numeric product version,
    /// which moves once a release and says nothing about the days in between.
    /// </summary>
    public string? BuildMetadata { get; }

    /// <summary>
    /// <c>true</c> when this is not a shipped release: an unstamped local build
    /// (<c>0.0.0-dev</c>) or one carrying a SemVer pre-release tag.
    /// </summary>
    public bool IsDevBuild { get; }

    public AppVersionService() : this(ResolveInformationalVersion())
    {
    }

    /// <summary>Seam for tests.</summary>
    internal AppVersionService(string informationalVersion)
    {
        InformationalVersion = informationalVersion;

        // Metadata is cut off first so a hyphen inside it does not mark a release as a dev build.
        // For 0.6.4+a1-b, Version is 0.6.4 and IsDevBuild stays false. For 0.6.5-dev.1+abc,
        // Version is 0.6.5-dev.1, BuildMetadata is abc, and IsDevBuild is true.
        var metadataSeparator = informationalVersion.IndexOf('+');
        var withoutMetadata = metadataSeparator >= 0
            ? informationalVersion[..metadataSeparator]
            : informationalVersion;

        // This is everything after the first '+', and null when there is none. A trailing '+'
        // yields an empty string, not null.
        BuildMetadata = metadataSeparator >= 0 ? informationalVersion[(metadataSeparator + 1)..] : null;
        Version = withoutMetadata;
        // Any hyphen left marks a pre-release. The 0.0.0 prefix catches the unstamped fallback.
        IsDevBuild = withoutMetadata.Contains('-') || withoutMetadata.StartsWith("0.0.0");
    }

    /// <summary>
    /// Builds an outbound `User-Agent` of the form <c>Product/Version (+homepage)</c>.
    /// </summary>
    /// <param name="productToken">The product token, e.g. `Marginalia`.</param>
    public string BuildUserAgent(string productToken)
    {
        return $"{productToken}/{Version} (+{ProjectHomepageUrl})";
    }

    private static string ResolveInformationalVersion()
    {
        // The entry assembly is the web host; falling back to this assembly keeps the value sane in
        // test hosts that do not set an entry assembly.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(AppVersionService).Assembly;

        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // A missing or blank attribute falls back to 0.0.0-dev, which the constructor then reports
        // as a dev build.
        return !string.IsNullOrWhiteSpace(informationalVersion) ? informationalVersion : "0.0.0-dev";
    }
}
