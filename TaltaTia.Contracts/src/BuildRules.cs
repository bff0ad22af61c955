/*
 * Defines the messages of the build upload handshake and the rules a build manifest must pass
 * before it is accepted. The uploader sends every file with its size and hash plus per-chunk
 * hashes, and the reply names the chunks still to send by path and offset. BuildRules.Validate
 * checks a manifest in two passes. The first checks each file's path, hash and size and collects
 * the paths. The second needs that complete set to find folder clashes. The first problem found is
 * returned as a message, or null when there is none.
 */
using System.Text.RegularExpressions;

namespace TaltaTia.Contracts;

/// <summary>
/// One missing content chunk the uploader has to send.
/// </summary>
public sealed record ChunkRequest(string Path, long Offset, string Sha256);

public sealed record BuildCreatedDto(Guid BuildId, IReadOnlyList<ChunkRequest> Needed);

public static partial class BuildRules
{
    public const int MaxFiles = 20_000;

    /// <summary>Per-file size cap (20 GB).</summary>
    public const long MaxFileSize = 20L * 1024 * 1024 * 1024;
    /// <summary>Per-build size cap (150 GB).</summary>
    public const long MaxBuildSize = 150L * 1024 * 1024 * 1024;
    public const int MaxPathLength = 240;
    /// <summary>
    /// At 64 MB this is twice the uploader's 32 MB slice, so a full slice stays under the server's
    /// per-chunk limit.
    /// </summary>
    public const int MaxChunkSize = 64 * 1024 * 1024;  // what the server accepts per chunk
    public const int UploadChunkSize = 32 * 1024 * 1024;  // what the uploader slices files into

    /// <summary>
    /// Only lowercase hex of exactly 64 characters passes, so an uppercase digest is rejected.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex Sha256Regex();

    /// <summary>
    /// Starts with a letter or digit, then up to 31 more of letters, digits, '.', '_', '+' or '-',
    /// giving 1 to 32 characters: "1.0.2-beta" passes, "-rc" fails.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._+-]{0,31}$")]
    private static partial Regex VersionRegex();

    public static bool IsSha256(string? s) => s is not null && Sha256Regex().IsMatch(s);

    public static bool IsVersion(string? s) => s is not null && VersionRegex().IsMatch(s);

    /// <summary>
    /// True for paths that stay inside the game root: relative, no backslashes, no empty/"."/".."
    /// segments, nothing NTFS won't create as a plain name (device names, trailing dot or space,
    /// leading space, ADS colons, ctrl chars), and not over-long.
    /// </summary>
    public static bool IsSafeRelativePath(string? path)
    {
        // A leading, trailing or doubled '/' produces an empty segment, which fails in the loop.
        if (string.IsNullOrEmpty(path) || path.Length > MaxPathLength) return false;
        foreach (var segment in path.Split('/'))
        {
            if (segment.Length == 0 || segment is "." or "..") return false;
            if (segment.EndsWith('.') || segment.EndsWith(' ') || segment.StartsWith(' ')) return false;
            if (segment.Any(c => c < 0x20 || c is '"' or '*' or ':' or '<' or '>' or '?' or '\\' or '|')) return false;
            if (DeviceNameRegex().IsMatch(segment)) return false;
        }
        return true;
    }

    /// <summary>
    /// Matches a device name alone or with any extension, ignoring case, so "NUL", "con.txt" and
    /// "Com1.log" are refused while "console" is allowed.
    /// </summary>
    [GeneratedRegex(@"^(con|prn|aux|nul|com[0-9]|lpt[0-9])(\..*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex DeviceNameRegex();

    /// <summary>
    /// Shared sanity rules for a new build. Returns null when valid, otherwise a user-facing message.
    /// </summary>
    public static string? Validate(
        string version,
        string? executable,
        IReadOnlyList<BuildFileDto>? files)
    {
        if (!IsVersion(version))
            return "Version: 1-32 letters, digits, dots, dashes, underscores or plus signs.";
        if (files is null || files.Count == 0) return "The build has no files.";
        if (files.Count > MaxFiles) return $"A build can have at most {MaxFiles:N0} files.";

        // The folder and executable checks below also use this set, so they ignore case as well.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // Windows folds casing
        long total = 0;
        foreach (var f in files)
        {
            if (!IsSafeRelativePath(f.Path)) return $"Unsafe file name: {f.Path}";
            if (!paths.Add(f.Path)) return $"Duplicate file (names are case-insensitive on Windows): {f.Path}";
            // ".taltatia" and everything under it is reserved.
            if (paths.Contains(f.Path + "/") ||
                f.Path.StartsWith(".taltatia/", StringComparison.OrdinalIgnoreCase) ||
                f.Path.Equals(".taltatia", StringComparison.OrdinalIgnoreCase))
                return $"Reserved file name: {f.Path}";
            // Zero-byte files are allowed.
            if (f.Size < 0 || f.Size > MaxFileSize) return $"File too large: {f.Path}";
            if (!IsSha256(f.Sha256)) return $"Bad SHA-256 for {f.Path}";
            // With at most 20,000 files of up to 20 GB each, this sum cannot overflow a long.
            total += f.Size;
        }
        // A path can't be both a file and a folder: NTFS rejects creating directory "a" over existing
        // file "a", which would break the whole install.
        foreach (var f in files)
        {
            // Walks each parent prefix from deepest to shallowest, so "bin/x64/game.dll" checks
            // "bin/x64" and then "bin".
            for (var slash = f.Path.LastIndexOf('/'); slash > 0; slash = f.Path.LastIndexOf('/', slash - 1))
            {
                var dir = f.Path[..slash];
                if (paths.Contains(dir)) return $"'{dir}' is both a file and a folder.";
            }
        }
        if (total > MaxBuildSize) return "The build is larger than 150 GB.";
        // The executable must be one of the listed files, matched without regard to case.
        if (string.IsNullOrEmpty(executable) || !paths.Contains(executable))
            return "Pick the game's executable from the build's files.";
        if (!executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return "The executable must be a Windows .exe for now.";
        return null;
    }
}
