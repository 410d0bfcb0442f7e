using System;
using System.Collections.Generic;
using System.IO;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// What kind of filesystem a path lives on, and whether that is safe for SQLite.
///
/// SQLite in WAL mode does not tolerate every filesystem. WAL depends on file locking and on
/// mapping one shared-memory region across every process touching the database, and network and
/// FUSE filesystems (NFS, SMB/CIFS, rclone, mergerfs, sshfs, Unraid's /mnt/user) implement
/// neither consistently. The failure is silent: the connection opens, queries run, and the
/// database is corrupted later. Detecting the medium up front lets the app warn in plain terms
/// instead of discovering the corruption after it has happened.
/// </summary>
public static class StorageMediumDetector
{
    private const string UnraidShareFilesystem = "shfs";

    private const string MountInfoPath = "/proc/self/mountinfo";

    /// <summary>
    /// The medium a path lives on. Never throws — anything that cannot be established comes back
    /// as <see cref="Placement.Unknown"/>, because a diagnostic must not destabilise startup.
    /// </summary>
    public static StorageMedium Detect(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return UnknownMedium;
        }

        try
        {
            // The real path is resolved before matching, so a symlinked directory is classified by
            // the mount it actually lives on.
            var resolved = ResolveRealPath(path);

            // The Linux mount table names the actual filesystem type, including FUSE and overlay,
            // which DriveInfo cannot tell apart.
            if (OperatingSystem.IsLinux() && File.Exists(MountInfoPath))
            {
                return DetectFromMountInfo(resolved, File.ReadLines(MountInfoPath));
            }

            return DetectFromDriveInfo(resolved);
        }
        catch
        {
            return UnknownMedium;
        }
    }

    /// <summary>
    /// Classifies a path from /proc/self/mountinfo content. Split out so it can be tested with
    /// canned mount tables.
    /// </summary>
    internal static StorageMedium DetectFromMountInfo(string resolvedPath, IEnumerable<string> mountInfoLines)
    {
        string? bestMountPoint = null;
        string? bestFilesystemType = null;
        string? bestSource = null;
        string? bestMountRoot = null;

        foreach (var line in mountInfoLines)
        {
            // mountinfo: <id> <parent> <major:minor> <root> <mount point> <options> - <fs type> <source> <super options>
            var separator = line.IndexOf(" - ", StringComparison.Ordinal);
            // A line without the " - " separator is malformed and is skipped, since the filesystem
            // type cannot be located.
            if (separator < 0)
            {
                continue;
            }

            var preamble = line[..separator].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var tail = line[(separator + 3)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Index 4 of the preamble holds the mount point, and tail[0] and tail[1] hold the type
            // and source; shorter lines are skipped.
            if (preamble.Length < 5 || tail.Length < 2)
            {
                continue;
            }

            var mountPoint = UnescapeMountInfo(preamble[4]);
            if (!PathStartsWithMountPoint(resolvedPath, mountPoint))
            {
                continue;
            }

            // Longest prefix wins: nested mounts are common (/ and a volume beneath it both
            // contain the same path).
            if (bestMountPoint == null || mountPoint.Length > bestMountPoint.Length)
            {
                bestMountPoint = mountPoint;
                bestFilesystemType = tail[0];
                bestSource = UnescapeMountInfo(tail[1]);
                bestMountRoot = UnescapeMountInfo(preamble[3]);
            }
        }

        if (bestFilesystemType == null)
        {
            return UnknownMedium;
        }

        return new StorageMedium(Classify(bestFilesystemType), bestFilesystemType, bestMountPoint, bestSource, bestMountRoot);
    }

    /// <summary>Pure filesystem-name classification, exposed so it can be unit tested directly.</summary>
    internal static Placement Classify(string? filesystemType)
    {
        if (string.IsNullOrWhiteSpace(filesystemType))
        {
            return Placement.Unknown;
        }

        var name = filesystemType.Trim();

        // Order matters: the network, container and memory sets are checked before the "fuse"
        // prefix below. "fuseblk" is in the local set, so it is caught there first.
        if (NetworkFilesystems.Contains(name))
        {
            return Placement.Network;
        }

        if (ContainerLayerFilesystems.Contains(name))
        {
            return Placement.ContainerLayer;
        }

        if (MemoryFilesystems.Contains(name))
        {
            return Placement.Memory;
        }

        if (LocalFilesystems.Contains(name))
        {
            return Placement.Local;
        }

        // FUSE mounts are how rclone, mergerfs, sshfs and Unraid user shares all surface. They
        // all share the unsafe property regardless of which overlay they front.
        if (name.StartsWith("fuse", StringComparison.OrdinalIgnoreCase) ||
            name.Equals(UnraidShareFilesystem, StringComparison.OrdinalIgnoreCase))
        {
            return Placement.Fuse;
        }

        return Placement.Unknown;
    }

    private static StorageMedium DetectFromDriveInfo(string resolvedPath)
    {
        // UNC paths on Windows are the network case and have no mount point to resolve.
        if (OperatingSystem.IsWindows() && resolvedPath.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // No mount point or source is known for a UNC share, so those fields stay null.
            return new StorageMedium(Placement.Network, "UNC", null, null);
        }

        DriveInfo? best = null;
        foreach (var drive in DriveInfo.GetDrives())
        {
            string root;
            try
            {
                root = drive.RootDirectory.FullName;
            }
            catch
            {
                continue;
            }

            if (!PathStartsWithMountPoint(resolvedPath, root))
            {
                continue;
            }

            // Longest root wins, as with mountinfo, so a drive mounted under another drive's root
            // is chosen over the outer drive.
            if (best == null || root.Length > best.RootDirectory.FullName.Length)
            {
                best = drive;
            }
        }

        if (best == null)
        {
            return UnknownMedium;
        }

        // Reading DriveFormat can throw on unready or inaccessible drives; a null then falls
        // through to the DriveType check.
        var filesystemType = TryGet(() => best.DriveFormat);
        var placement = Classify(filesystemType);

        // Drive types cover the cases the filesystem name can miss (a mapped network drive or
        // a RAM disk).
        if (placement == Placement.Unknown || best.DriveType == DriveType.Network)
        {
            placement = best.DriveType switch
            {
                DriveType.Network => Placement.Network,
                DriveType.Ram => Placement.Memory,
                _ => Placement.Unknown
            };
        }

        return new StorageMedium(placement, filesystemType, best.RootDirectory.FullName, best.Name);
    }

    private static string ResolveRealPath(string path)
    {
        var full = Path.GetFullPath(path);

        // Walk up to the deepest directory that actually exists: the database file may not yet
        // exist on a first run, but where it *will* live is what matters.
        string? existing = full;
        // The loop ends at the filesystem root, or at empty when nothing on the path exists; in
        // that case the unresolved full path is returned.
        while (!string.IsNullOrEmpty(existing) && !File.Exists(existing) && !Directory.Exists(existing))
        {
            existing = Path.GetDirectoryName(existing);
        }

        if (string.IsNullOrEmpty(existing))
        {
            return full;
        }

        try
        {
            // ResolveLinkTarget(true) follows a symlink chain to its end. _appdata is routinely
            // symlinked to a real location (e.g. /config/_appdata -> ../.config/_appdata), and
            // left unresolved it would be measured against the wrong parent.
            FileSystemInfo? linkInfo = File.Exists(existing)
                ? new FileInfo(existing).ResolveLinkTarget(returnFinalTarget: true)
                : new DirectoryInfo(existing).ResolveLinkTarget(returnFinalTarget: true);

            // A null link target means the final component is not a symlink; linked parent
            // directories are then resolved one component at a time.
            return ResolveParentLinks(linkInfo?.FullName ?? existing);
        }
        catch
        {
            return existing;
        }
    }

    private static string ResolveParentLinks(string path)
    {
        var root = Path.GetPathRoot(path) ?? string.Empty;
        var current = root;
        foreach (var part in path[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            var next = Path.Combine(current, part);
            FileSystemInfo info = Directory.Exists(next) ? new DirectoryInfo(next) : new FileInfo(next);
            current = info.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? next;
        }

        return current;
    }

    private static bool PathStartsWithMountPoint(string path, string mountPoint)
    {
        if (string.IsNullOrEmpty(mountPoint))
        {
            return false;
        }

        // Filesystem roots carve their own case rules: Windows and macOS (case-insensitive by
        // default) must match case-insensitively, while Linux and everything else see distinct
        // directories. Getting this wrong picks the wrong — or no — mount point.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        // A mount point of "/" or "C:\" must still match; everything else must be followed by a
        // separator or the end of the path, so "/mnt/user" does not claim "/mnt/username".
        var trimmed = mountPoint.Length > 1
            ? mountPoint.TrimEnd(Path.DirectorySeparatorChar)
            : mountPoint;

        if (!path.StartsWith(trimmed, comparison))
        {
            return false;
        }

        // Three cases count as a match: the path is the mount point itself, the mount point ends
        // with a separator (such as "/" or "C:\"), or the next character in the path is a
        // separator.
        return path.Length == trimmed.Length ||
               trimmed.EndsWith(Path.DirectorySeparatorChar) ||
               path[trimmed.Length] == Path.DirectorySeparatorChar;
    }

    // mountinfo escapes spaces, tabs, newlines and backslashes as three-digit octal (\040, \011,
    // \012, \134). A mount point under a path containing spaces would otherwise never match.
    private static string UnescapeMountInfo(string value)
    {
        if (!value.Contains('\\', StringComparison.Ordinal))
        {
            return value;
        }

        var builder = new System.Text.StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            // "index + 3 < value.Length" requires a character after the three digits, so an escape
            // at the very end of the string is left as written. A backslash followed by non-octal
            // characters is also copied through.
            if (value[index] == '\\' && index + 3 < value.Length &&
                TryParseOctal(value.AsSpan(index + 1, 3), out var @char))
            {
                builder.Append(@char);
                index += 3;
            }
            else
            {
                builder.Append(value[index]);
            }
        }

        return builder.ToString();
    }

    private static bool TryParseOctal(ReadOnlySpan<char> digits, out char value)
    {
        value = '\0';
        var code = 0;
        foreach (var digit in digits)
        {
            if (digit is < '0' or > '7')
            {
                return false;
            }

            // Example: "040" gives 0*64 + 4*8 + 0 = 32, a space. Three digits give at most 511.
            code = (code * 8) + (digit - '0');
        }

        value = (char)code;
        return true;
    }

    private static string? TryGet(Func<string?> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shared by every failure path, so "unknown" always carries null type, mount point and source.
    /// </summary>
    private static readonly StorageMedium UnknownMedium = new(Placement.Unknown, null, null, null);

    // Network filesystems: file locking and mmap coherency SQLite depends on are absent or
    // unreliable across machines. This is the case that actually corrupts data in the wild.
    private static readonly HashSet<string> NetworkFilesystems = new(StringComparer.OrdinalIgnoreCase)
    {
        // NFS / RPC
        "nfs", "nfs4",
        // SMB / CIFS
        "cifs", "smb3", "smb2", "smbfs",
        // Other distributed filesystems
        "afs", "ceph", "ocfs2", "gpfs", "gfs2", "lustre", "glusterfs", "beegfs", "davfs", "coda",
        "9p", "virtiofs", "vboxsf", "ncpfs", "webdav"
    };

    // The container's own writable layer — relevant when /config was never actually mounted
    // as a volume.
    private static readonly HashSet<string> ContainerLayerFilesystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "overlay", "overlayfs", "aufs"
    };

    private static readonly HashSet<string> MemoryFilesystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "tmpfs", "ramfs"
    };

    private static readonly HashSet<string> LocalFilesystems = new(StringComparer.OrdinalIgnoreCase)
    {
        // Linux
        "ext2", "ext3", "ext4", "xfs", "btrfs", "zfs", "f2fs", "reiserfs", "jfs", "bcachefs", "nilfs2", "fuseblk",
        // Windows
        "ntfs", "ntfs3", "refs", "fat", "fat32", "exfat", "vfat", "msdos",
        // macOS
        "apfs", "hfs", "hfsplus",
        // BSD / AIX
        "ufs"
    };

    /// <summary>What kind of filesystem a path lives on — the input to the safety decision.</summary>
    public enum Placement
    {
        /// <summary>Ordinary local disk. Safe for SQLite.</summary>
        Local,
        /// <summary>NFS, SMB/CIFS and similar — no reliable SQLite locking. Unsafe.</summary>
        Network,
        /// <summary>A FUSE overlay (rclone, mergerfs, sshfs, Unraid user shares). Unsafe.</summary>
        Fuse,
        /// <summary>The container's overlay layer — /config was not mounted as a volume. Ephemeral.</summary>
        ContainerLayer,
        /// <summary>tmpfs/ramfs — the database does not survive a reboot. Ephemeral.</summary>
        Memory,
        /// <summary>Could not be determined. Treated as not a finding.</summary>
        Unknown
    }

    /// <summary>
    /// The filesystem a path lives on, from mountinfo or the drive table.
    /// </summary>
    public sealed record StorageMedium(
        Placement Placement,
        string? FilesystemType,
        string? MountPoint,
        string? Source,
        string? MountRoot = null)
    {
        /// <summary>True when SQLite's locking cannot be relied on there.</summary>
        public bool IsUnsafeForSqlite => Placement is
            Placement.Network or
            Placement.Fuse;

        /// <summary>True when the data does not outlive the container or a reboot.</summary>
        public bool IsEphemeral => Placement is Placement.ContainerLayer or Placement.Memory;

        /// <summary>Unraid's user-share filesystem (shfs or fuse.shfs).</summary>
        public bool IsUnraidUserShare => FilesystemType is not null &&
            (FilesystemType.Equals(UnraidShareFilesystem, StringComparison.OrdinalIgnoreCase) ||
             FilesystemType.Equals("fuse.shfs", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Where the mount sits, plus the mount's location on its filesystem when it is more than
        /// the filesystem's root.
        /// </summary>
        private string DescribeLocation()
        {
            var location = $"mounted at {MountPoint}";
            // A mount root of "/" adds nothing, so only bind mounts of a subdirectory get the
            // extra text. Example output: "mounted at /config (/appdata/app on that filesystem)".
            if (!string.IsNullOrWhiteSpace(MountRoot) && MountRoot != "/")
            {
                return $"{location} ({MountRoot} on that filesystem)";
            }
            return location;
        }

        /// <summary>
        /// Returns null for Local and Unknown; callers only call it for entries already found
        /// unsafe or ephemeral.
        /// </summary>
        public string? DescribeRisk() => Placement switch
        {
            Placement.Network =>
                $"This database is on a network filesystem ({FilesystemType}) {DescribeLocation()}. " +
                "SQLite relies on file locking that NFS and SMB/CIFS do not implement reliably, so a " +
                "database kept there can be corrupted. Move it to local storage on the machine running " +
                "this app.",

            // Unraid's /mnt/user is a FUSE mount too, but its fix is specific to Unraid.
            Placement.Fuse when IsUnraidUserShare =>
                $"This database is on Unraid's user-share filesystem ({FilesystemType}) {DescribeLocation()}. " +
                "/mnt/user is a FUSE layer over your array and pools: it does not give SQLite the " +
                "locking and shared-memory mapping it needs, and the Mover can relocate an open " +
                "database out from under it. Point this container's volume at the pool directly — " +
                "/mnt/cache/appdata/… rather than /mnt/user/appdata/… — and set that share to cache " +
                "\"prefer\" or \"only\" (or mark it exclusive on 6.12+) so the Mover leaves it alone. " +
                "Reaching one database by both paths at once is its own hazard: they are separate " +
                "inodes, so file locks taken on one do not exclude the other.",

            Placement.Fuse =>
                $"This database is on a FUSE filesystem ({FilesystemType}) {DescribeLocation()}. Overlays such as rclone, mergerfs and sshfs do not provide " +
                "the file locking SQLite needs, so a database kept there can be corrupted. Move it to a " +
                "real local filesystem.",

            Placement.ContainerLayer =>
                $"This database is on the container's writable layer ({FilesystemType}), not a mounted " +
                "volume — it will be lost the next time the container is recreated. Mount a volume over " +
                "its directory.",

            Placement.Memory =>
                $"This database is on a memory-backed filesystem ({FilesystemType}) — it will not " +
                "survive a reboot.",

            _ => null
        };
    }
}
