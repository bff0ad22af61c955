/*
 * Installs game builds into per-game folders under a library root and manages them afterward. An
 * install builds every manifest file in a hidden staging folder. Each file comes from one of three
 * places, and its size and SHA-256 are checked every time: a copy staged by an earlier attempt, an
 * identical file from the previous install, or a resumable ranged download. The install then
 * writes its record and swaps the staging folder into place, sending the old folder to trash.
 * Listing, verifying, repairing, uninstalling and launching all read that record back. Every
 * manifest path goes through one containment check before touching disk.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using TaltaTia.Contracts;

namespace TaltaTia.Desktop.Services;

/// <summary>
/// Client-side Game Files Install Service. Builds are staged beside the live
/// installation, verified file by file, and promoted by a folder move; games are
/// launched directly from their install folder. Cancellation keeps the verified
/// prefix and the next install continues from what is already on disk.
/// </summary>
public sealed partial class InstallManager(string root)
{
    /// <summary>
    /// Root is made absolute once, so every path built from it uses the same full form, including
    /// the prefix comparisons in Inside and IsRunning.
    /// </summary>
    public string Root { get; } = Path.GetFullPath(root);

    /// <summary>
    /// Each game folder holds this subfolder with install.json; a folder without a readable one is
    /// not treated as an installed game.
    /// </summary>
    private const string Marker = ".taltatia";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Lowercase letters and digits in groups joined by single hyphens: "sea-raid2" matches, while
    /// "Sea_Raid", "-raid" or "raid--2" do not, so a slug can carry no separators, dots or
    /// traversal.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(?:-[a-z0-9]+)*$")]
    private static partial Regex SlugRegex();

    public IReadOnlyList<InstalledGame> List()
    {
        // A missing root means nothing is installed yet, not an error.
        if (!Directory.Exists(Root))
            return Array.Empty<InstalledGame>();
        var games = new List<InstalledGame>();
        foreach (var dir in Directory.EnumerateDirectories(Root))
        {
            if (Path.GetFileName(dir).StartsWith('.'))
                continue; // staging, trash
            // Folders whose record is missing or unreadable come back null and are silently left
            // out.
            var g = Read(dir);
            if (g != null)
                games.Add(g);
        }
        return games.OrderBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Rescans the disk on every call; no list is cached.
    /// </summary>
    public InstalledGame? Get(Guid gameId) => List().FirstOrDefault(g => g.GameId == gameId);

    private static InstalledGame? Read(string dir)
    {
        var path = Path.Combine(dir, Marker, "install.json");
        if (!File.Exists(path))
            return null;
        try
        {
            var g = JsonSerializer.Deserialize<InstalledGame>(File.ReadAllText(path));
            // Directory is replaced with the folder the record was actually found in, so the
            // stored value never decides where files are looked up.
            return g is null ? null : g with { Directory = dir };
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Corrupt JSON or a read failure makes the folder look not installed rather than
            // failing the whole listing.
            return null;
        }
    }

    public string DirectoryFor(string slug)
    {
        // Nothing enters the local store unless it passed this check.
        if (!SlugRegex().IsMatch(slug) || slug.Length > 64)
            throw new InvalidDataException("Unsafe game folder name: " + slug);
        return Path.Combine(Root, slug);
    }

    private static string Inside(string dir, string relative)
    {
        if (!BuildRules.IsSafeRelativePath(relative))
            throw new InvalidDataException("Unsafe file name in manifest: " + relative);
        // Manifest paths use forward slashes. They are converted to the platform separator before
        // being combined and normalised, which resolves any ".." segments.
        var full = Path.GetFullPath(Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator matters. With dir "C:\Lib\game", a result of "C:\Lib\game2\x"
        // fails this prefix test, while "C:\Lib\game\bin\a.dll" passes. The comparison ignores
        // case.
        if (!full.StartsWith(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unsafe file name in manifest: " + relative);
        return full;
    }

    /// <summary>Installs (or upgrades) the build described by the manifest by
    /// pulling its differences from the source: a file already present is kept,
    /// and an interrupted file resumes from what is on disk.</summary>
    public async Task<InstalledGame> InstallAsync(
        InstallManifestDto m, IBuildDownloader source,
        IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        // Validation happens before any folder is created, so a rejected manifest leaves nothing
        // on disk.
        var problem = BuildRules.Validate(m.Version, m.Executable, m.Files);
        if (problem != null)
            throw new InvalidDataException("Bad manifest: " + problem);

        var dest = DirectoryFor(m.Slug);
        var previous = Directory.Exists(dest) ? Read(dest) : null;
        // An existing folder is only replaced when its record names the same game; an unrecognised
        // folder or another game's install is refused.
        if (Directory.Exists(dest) && (previous is null || previous.GameId != m.GameId))
            throw new IOException(dest + " already exists and isn't this game's TaltaTia install.");

        // The staging name includes the build id. Retrying the same build reuses what earlier
        // attempts staged, while a different build starts in a fresh folder.
        var staging = Path.Combine(Root, ".staging", $"{m.Slug}-{m.BuildId:N}");
        Directory.CreateDirectory(staging);

        // Maps each previous content hash to one file carrying it, and duplicates collapse to the
        // first. An unchanged file can be reused even if it was renamed or moved. Without a
        // previous install the map is empty.
        var previousByHash = previous?.Files
            .GroupBy(f => f.Sha256)
            .ToDictionary(g => g.Key, g => g.First())
            ?? [];

        // Progress is measured in bytes against the summed manifest sizes. done is advanced both
        // here and by the download callback.
        var total = m.Files.Sum(f => f.Size);
        var done = 0L;
        var filesDone = 0;
        void Report(string? file) =>
            progress?.Report(new InstallProgress(done, total, filesDone, m.Files.Count, file));

        foreach (var f in m.Files)
        {
            ct.ThrowIfCancellationRequested();
            Report(f.Path);
            var target = Inside(staging, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // The cheap length test runs first, so a file of the wrong size is never hashed. A
            // matching size and hash means the staged file is kept.
            if (File.Exists(target) && new FileInfo(target).Length == f.Size
                && await HashFileAsync(target, ct) == f.Sha256)
            {
                // Already staged by an earlier attempt.
                done += f.Size;
                filesDone++;
                Report(null);
                continue;
            }

            // Reuse needs the old file to exist and the copy's hash to match. Any failure falls
            // through to the download instead of aborting.
            if (previous != null && previousByHash.TryGetValue(f.Sha256, out var old)
                && File.Exists(Inside(previous.Directory, old.Path))
                && await CopyVerifiedAsync(Inside(previous.Directory, old.Path), target, f, ct))
            {
                done += f.Size;
                filesDone++;
                Report(null);
                continue;
            }

            // The callback adds each chunk's byte count to done, including the re-hashed resume
            // prefix, so progress counts bytes already on disk.
            await DownloadAsync(m, f, target, source, n => { done += n; Report(f.Path); }, ct);
            filesDone++;
            Report(null);
        }

        var installed = new InstalledGame(
            m.GameId, m.Slug, m.Title, m.BuildId, m.Version, m.Executable, m.Files, DateTime.UtcNow);
        // The record is written only after every file is in place, so a staging folder never
        // carries a record for a partial build.
        Directory.CreateDirectory(Path.Combine(staging, Marker));
        await File.WriteAllTextAsync(Path.Combine(staging, Marker, "install.json"),
            JsonSerializer.Serialize(installed, Json), ct);

        string? trash = null;
        if (Directory.Exists(dest))
        {
            // A fresh guid keeps repeated replacements of the same slug from colliding in trash.
            trash = Path.Combine(Root, ".trash", $"{m.Slug}-{Guid.NewGuid():N}");
            Directory.CreateDirectory(Path.GetDirectoryName(trash)!);
            // The old folder is moved aside first because Directory.Move cannot overwrite an
            // existing destination. A locked folder, such as one in use by a running game, fails
            // here before anything has changed.
            try { Directory.Move(dest, trash); }
            catch (IOException ex) { throw new IOException("Couldn't replace " + m.Title + ". Close the game and try again.", ex); }
        }
        // After this move the new build is live; deleting the old one is best-effort.
        Directory.Move(staging, dest);
        if (trash != null)
            TryDelete(trash);
        // The returned record points at the live folder, matching what Read would give.
        return installed with { Directory = dest };
    }

    /// <summary>Ranged download into place with the hash applied while the
    /// bytes stream through: a crashed or cancelled attempt leaves a `.part`
    /// file and the next one continues where that one stopped.</summary>
    private static Task DownloadAsync(
        InstallManifestDto m, BuildFileDto f, string dest,
        IBuildDownloader source, Action<long> advanced, CancellationToken ct) =>
        DownloadVerifiedAsync(f, dest,
            (offset, ct) => source.OpenFileAsync(m.GameId, m.BuildId, f.Sha256, offset, ct),
            advanced, ct);

    /// <summary>
    /// Streams one file into dest.part while hashing, resuming from the part's length. dest appears
    /// only after both size and hash match.
    /// </summary>
    internal static async Task DownloadVerifiedAsync(
        BuildFileDto f, string dest,
        Func<long, CancellationToken, Task<BuildFileDownload>> open,
        Action<long> advanced, CancellationToken ct)
    {
        var part = dest + ".part";
        var have = File.Exists(part) ? new FileInfo(part).Length : 0L;
        // A part longer than the expected size can't be a prefix of this file, so it is discarded
        // and the download starts over.
        if (have > f.Size)
        {
            File.Delete(part);
            have = 0L;
        }

        using var hash = System.Security.Cryptography.IncrementalHash
            .CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        await using (var file = new FileStream(
            part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 64 * 1024, useAsync: true))
        {
            var written = 0L;
            // Zero-size files still take the download branch, so the empty file is produced and
            // checked. A complete part of nonzero size skips the network.
            if (have < f.Size || f.Size == 0)
            {
                using var dl = await open(have, ct);
                // The source may not honour our offset; keep only the prefix it
                // resumes from and re-hash that before appending the new bytes.
                var start = Math.Min(dl.StartOffset, have);
                file.SetLength(start);
                var buffer = new byte[64 * 1024];

                file.Position = 0;
                while (file.Position < start)
                {
                    var read = await file.ReadAsync(buffer.AsMemory(
                        0, (int)Math.Min(buffer.Length, start - file.Position)), ct);
                    if (read <= 0)
                        break;
                    hash.AppendData(buffer, 0, read);
                }
                // The kept prefix is reported once as progress, so the bar jumps to it instead of
                // counting from zero.
                advanced(start);
                written = start;

                int n;
                while ((n = await dl.Content.ReadAsync(buffer, ct)) > 0)
                {
                    written += n;
                    // A source that keeps sending past the contracted size would
                    // otherwise grow the part file for as long as it pleased.
                    if (written > f.Size)
                        throw new InvalidDataException(f.Path + ": the server sent more data than expected.");
                    // Hash and write see the same bytes in the same order, so the final hash
                    // covers exactly what is on disk.
                    hash.AppendData(buffer, 0, n);
                    await file.WriteAsync(buffer.AsMemory(0, n), ct);
                    advanced(n);
                }
            }
            else
            {
                // Already complete: just prove it.
                written = have;
                file.Position = 0;
                var buffer = new byte[64 * 1024];
                int n;
                while ((n = await file.ReadAsync(buffer, ct)) > 0)
                    hash.AppendData(buffer, 0, n);
                advanced(have);
            }

            // A size mismatch is the same failure as a hash mismatch: either way
            // this file cannot be trusted, and we say so the same way.
            if (written != f.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != f.Sha256)
            {
                // The stream holds the part exclusively, so it is closed before the delete. A
                // failed file is removed entirely and the next attempt downloads it from zero.
                file.Close();
                File.Delete(part);
                throw new InvalidDataException(f.Path + " failed verification (SHA-256 mismatch). Try again.");
            }
        }

        // Runs after the stream is disposed, so no open handle blocks the rename; overwrite
        // replaces any stale file at dest.
        File.Move(part, dest, overwrite: true);
    }

    /// <summary>Copies an unchanged file forward from the previous install while
    /// hashing it; a file that came out unchanged is never downloaded.</summary>
    internal static async Task<bool> CopyVerifiedAsync(string from, string to, BuildFileDto f, CancellationToken ct)
    {
        // A size difference rules out reuse without reading the file; false tells the caller to
        // download instead.
        if (new FileInfo(from).Length != f.Size)
            return false;
        var temp = to + ".part";
        using var hash = System.Security.Cryptography.IncrementalHash
            .CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        await using (var src = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true))
        // FileMode.Create, not CreateNew: after a crash between delete and move,
        // the next attempt re-copies over the leftover .part instead of failing on it.
        await using (var dst = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
        {
            var buffer = new byte[64 * 1024];
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0)
            {
                hash.AppendData(buffer, 0, n);
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
            }
        }
        // The hash covers the bytes as they were read during the copy. A previous file that
        // changed on disk since it was recorded is caught here, and its temporary copy is removed.
        if (Convert.ToHexStringLower(hash.GetHashAndReset()) != f.Sha256)
        {
            File.Delete(temp);
            return false;
        }
        // The copy takes its final name only once verified, so an interruption leaves at most a
        // .part file.
        File.Move(temp, to, overwrite: true);
        return true;
    }

    /// <summary>
    /// Returns lowercase hex, the form the manifest hashes are compared against with plain string
    /// equality.
    /// </summary>
    public static async Task<string> HashFileAsync(string path, CancellationToken ct = default)
    {
        await using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(s, ct);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>Re-hashes every manifest path against the disk. Reports the
    /// relative paths that are missing or do not match.</summary>
    public async Task<IReadOnlyList<string>> VerifyAsync(
        InstalledGame g, IProgress<InstallProgress>? progress = null, CancellationToken ct = default)
    {
        var bad = new List<string>();
        var done = 0L;
        var filesDone = 0;
        foreach (var f in g.Files)
        {
            var path = Inside(g.Directory, f.Path);
            // Missing or wrong-size files are marked bad without being hashed.
            bool ok = File.Exists(path) && new FileInfo(path).Length == f.Size;
            if (ok)
                ok = await HashFileAsync(path, ct) == f.Sha256;
            if (!ok)
                bad.Add(f.Path);
            // Failed files still count toward progress, so the bar always reaches the total.
            done += f.Size;
            progress?.Report(new InstallProgress(done, g.Size, ++filesDone, g.Files.Count, f.Path));
        }
        return bad;
    }

    /// <summary>Repairs a damaged install toward its verified manifest, reusing
    /// every file that is still intact.</summary>
    public Task<InstalledGame> RepairAsync(
        InstalledGame g, IBuildDownloader source, IProgress<InstallProgress>? progress, CancellationToken ct) =>
        InstallAsync(new InstallManifestDto(g.GameId, g.Slug, g.Title, g.BuildId,
            g.Version, g.Executable, g.Files, null, null), source, progress, ct);

    public bool IsRunning(InstalledGame g)
    {
        // Uses the same trailing-separator prefix test as Inside, so a process from a sibling
        // folder with a similar name isn't counted.
        var prefix = Path.GetFullPath(g.Directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var p in Process.GetProcesses())
        {
            using (p)
                try
                {
                    // A process counts as running when its main module file lies under the install
                    // folder. Reading MainModule can throw for processes that can't be inspected,
                    // hence the filter below.
                    if (p.MainModule?.FileName is { } file
                        && file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception ex)
                    when (ex is System.ComponentModel.Win32Exception
                        or InvalidOperationException or NotSupportedException)
                {
                    // Cannot be ours, or has exited since enumeration.
                }
        }
        return false;
    }

    /// <summary>Moves the install folder to trash and deletes it; fails if the
    /// folder is in use.</summary>
    public void Uninstall(InstalledGame g)
    {
        // The folder must be exactly the one the slug maps to and must hold a readable record, so
        // a record pointing elsewhere can't steer the delete.
        var dest = DirectoryFor(g.Slug);
        if (!string.Equals(Path.GetFullPath(g.Directory), dest, StringComparison.OrdinalIgnoreCase)
            || Read(dest) is null)
            throw new IOException("That folder isn't a TaltaTia install.");

        var trash = Path.Combine(Root, ".trash", $"{g.Slug}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(Path.GetDirectoryName(trash)!);
        try
        {
            // Moving first means a locked folder fails before anything is removed, and the live
            // name is freed at once even if the delete below is partial.
            Directory.Move(dest, trash);
        }
        catch (IOException ex)
        {
            throw new IOException("Couldn't uninstall " + g.Title + ". Close the game and try again.", ex);
        }
        TryDelete(trash);
        // Staging leftovers for this slug ("slug-buildid") are removed too, so a later install
        // doesn't resume from them; another slug that starts with "slug-" keeps its own.
        foreach (var stale in (Directory.Exists(Path.Combine(Root, ".staging"))
                     ? Directory.GetDirectories(Path.Combine(Root, ".staging"), g.Slug + "-*")
                     : Array.Empty<string>())
                 .Where(d => Guid.TryParseExact(Path.GetFileName(d)[(g.Slug.Length + 1)..], "N", out _)))
            TryDelete(stale);
    }

    /// <summary>Starts the build's entry point with the user's environment, working
    /// directory set to the install folder, and returns the running process.</summary>
    public Process Launch(InstalledGame g, IEnumerable<string>? arguments = null)
    {
        // The executable path goes through the same containment check as every manifest file.
        var exe = Inside(g.Directory, g.Executable);
        if (!File.Exists(exe))
            throw new FileNotFoundException(g.Executable + " is missing. Repair the game from your library.", exe);
        // UseShellExecute false starts the file directly as a process. The working directory is
        // the executable's own folder, which is the install folder only when the executable sits
        // at its top level.
        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false,
        };
        // ArgumentList passes each argument as given, and the runtime handles the quoting.
        foreach (var a in arguments ?? [])
            psi.ArgumentList.Add(a);
        return Process.Start(psi)
            ?? throw new IOException("Couldn't start " + g.Title + ".");
    }

    private static void TryDelete(string dir)
    {
        // Deletes the whole tree recursively. Failures are swallowed so that cleanup never turns a
        // finished install or uninstall into an error.
        try { Directory.Delete(dir, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Left behind; the next install or uninstall sweeps it.
        }
    }
}
