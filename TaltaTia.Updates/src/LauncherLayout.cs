/*
 * Keeps an install root that holds one folder per launcher version plus the bootstrap files at the
 * root. InstallAsync copies a version into a .partial folder and checks each file's size and
 * SHA-256 against setup.json. It then renames the folder into place and writes the ready marker,
 * so IsReady never accepts a half-copied version. At launch, ChooseForLaunch walks ReadyVersions
 * newest first and keeps its state in marker files inside each version folder, which lets it
 * persist between processes: each hand-out raises the attempt count, MarkStarted settles a version
 * for good, and a version that reaches MaxAttempts gets the bad marker. Cleanup, RefreshBootstrap
 * and Uninstall work from the same folder names, markers and install.json, while ListAsync and
 * HashAsync supply the single file-list and hash format that every check compares against.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaltaTia.Updates;

/// <summary>
/// The rules the launcher, the updater and the setup follow for an install folder: the stub at
/// the root and one subfolder per version inside it.
/// </summary>
public static class LauncherLayout
{
    /// <summary>The stub at the install root.</summary>
    public const string StubName = "TaltaTia.exe";

    /// <summary>The app inside a version folder, and the only name the stub runs.</summary>
    public const string AppExecutable = "TaltaTia.exe";

    /// <summary>Version folders are named app-major.minor.build.</summary>
    public const string Prefix = "app-";

    /// <summary>An update is written into a folder with this suffix first and only renamed into
    /// place once it's complete and verified, so a half-downloaded update can never be run.</summary>
    public const string PartialSuffix = ".partial";

    /// <summary>File inside a version folder that says it's complete and safe to run. Written
    /// last, after every file in the folder has been copied and checked.</summary>
    public const string ReadyMarker = ".ready";

    /// <summary>The app was started from this version. From then on it's trusted even if it
    /// later crashes.</summary>
    public const string StartedMarker = ".started";

    /// <summary>How many times a version has been handed out to launch without it having
    /// started.</summary>
    public const string AttemptsFile = ".attempts";

    /// <summary>How many times a version can be handed out without it having ever started
    /// before we consider it bad and step back. Counted in a file rather than in memory so it
    /// survives the process going away.</summary>
    public const int MaxAttempts = 2;

    /// <summary>Marked bad by the launcher; never chosen again.</summary>
    public const string BadMarker = ".bad";

    /// <summary>Copy of the release entry this version was installed or updated with.</summary>
    public const string ReleaseFile = ".release.json";

    /// <summary>Sits next to the setup EXE; says which version it carries and lists its files
    /// with hashes, so "install" is a copy plus a check rather than a re-download.</summary>
    public const string SetupFile = "setup.json";

    /// <summary>Written into the install folder by the setup: which bootstrap files belong to
    /// the install.</summary>
    public const string InstallFile = "install.json";

    /// <summary>Inside a version folder: the launcher and updater as shipped, so a version that
    /// arrives through the updater still gets them without ever running the installer.</summary>
    public const string BootstrapFolder = "bootstrap";

    // ── Versions ────────────────────────────────────────────────────────────

    /// <summary>Three non-negative integers, nothing else. Four parts, a letter or a leading
    /// plus is refused.</summary>
    public static Version? ParseVersion(string? s)
    {
        var parts = (s ?? "").Split('.');
        if (parts.Length != 3) return null;
        var nums = new int[3];
        // Each part must be one to five ASCII digits, so the largest part is 99999 and TryParse
        // cannot overflow. NumberStyles.None also rejects signs and spaces. Leading zeros are
        // accepted, so "0.05.12" parses as 0.5.12.
        for (int i = 0; i < 3; i++)
        {
            // ASCII digits only, at most five of them
            if (parts[i].Length is > 5 or 0 || !parts[i].All(char.IsAsciiDigit) || !int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out nums[i])) return null;
        }
        // A Version built from three numbers has Revision -1, which is why Format prints only the
        // first three parts.
        return new Version(nums[0], nums[1], nums[2]);
    }

    /// <summary>"0.5.12". <see cref="Version.ToString()"/> without Revision, because a version
    /// that came in as MajorMinorBuildRevision prints a fourth part we don't use.</summary>
    public static string Format(Version v) => $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";

    /// <summary>
    /// The string is not validated here, so callers pass an already parsed version: "0.5.12" gives
    /// "app-0.5.12".
    /// </summary>
    public static string FolderName(string version) => Prefix + version;

    /// <summary>null for anything that isn't one of ours.</summary>
    public static Version? VersionOfFolder(string name)
    {
        // The prefix match ignores case, but the rest must be a strict version, so
        // "app-0.5.12.partial" returns null. Cleanup and Uninstall strip the suffix before calling
        // this.
        if (!name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;
        return ParseVersion(name[Prefix.Length..]);
    }

    /// <summary>The install root when <paramref name="appDir"/> is a version folder inside it
    /// and the stub sits beside that folder; null otherwise.</summary>
    public static string? RootOf(string appDir)
    {
        // The path is made full and its trailing separator trimmed so that Name is the version
        // folder itself: "C:\Games\TaltaTia\app-0.5.12\" gives Name "app-0.5.12" and Parent
        // "C:\Games\TaltaTia".
        var dir = new DirectoryInfo(Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDir)));
        DirectoryInfo? parent;
        if (VersionOfFolder(dir.Name) == null || (parent = dir.Parent) == null) return null;
        return File.Exists(Path.Combine(parent.FullName, StubName)) ? parent.FullName : null;
    }

    /// <summary>
    /// All three conditions must hold: the bad marker overrides the ready marker, and a folder
    /// without the app executable is never ready.
    /// </summary>
    public static bool IsReady(string dir) => File.Exists(Path.Combine(dir, ReadyMarker))
        && !File.Exists(Path.Combine(dir, BadMarker))
        && File.Exists(Path.Combine(dir, AppExecutable));

    /// <summary>Ready version folders, newest first, what the launcher walks when the head
    /// version turns out not to start.</summary>
    public static List<(Version Version, string Dir)> ReadyVersions(string root)
    {
        if (!Directory.Exists(root)) return [];
        // Partial folders and folders with other names drop out because VersionOfFolder returns
        // null for them. The newest version comes first, so the caller's first usable match is the
        // newest.
        return Directory.EnumerateDirectories(root)
            .Select(d => (Version: VersionOfFolder(Path.GetFileName(d)), Dir: d))
            .Where(x => x.Version != null && IsReady(x.Dir))
            .Select(x => (Version: x.Version!, x.Dir))
            .OrderByDescending(x => x.Version)
            .ToList();
    }

    /// <summary>The version for the stub to launch, marking versions as bad along the way if they
    /// keep not starting. Null when nothing usable exists.</summary>
    public static string? ChooseForLaunch(string root)
    {
        // A version with the started marker is returned as is and its attempt count is neither
        // read nor changed.
        foreach (var (_, dir) in ReadyVersions(root))
        {
            if (File.Exists(Path.Combine(dir, StartedMarker)))
                return dir; // proven, and if it crashes now that's something else
            // With MaxAttempts 2, a fresh version reads 0 and writes 1, then reads 1 and writes 2,
            // and on the third call it reads 2, gets the bad marker and the loop moves on to the
            // next older version. A version is therefore handed out twice before it is given up.
            int tries = ReadAttempts(dir);
            if (tries >= MaxAttempts)
                TryWrite(Path.Combine(dir, BadMarker),
                    $"Didn't start after {tries} attempts ({DateTime.UtcNow:O}).");
            else
            {
                // The count is written before returning, so a launch whose process dies before
                // MarkStarted still counts as an attempt.
                TryWrite(Path.Combine(dir, AttemptsFile), (tries + 1).ToString(CultureInfo.InvariantCulture));
                return dir;
            }
        }
        // Reached when no version is ready, or when every ready version was marked bad in this
        // loop.
        return null;
    }

    private static int ReadAttempts(string dir)
    {
        try
        {
            // A missing attempts file throws FileNotFoundException, which is an IOException, so a
            // fresh version counts as 0. Unparsable content also counts as 0.
            return int.TryParse(File.ReadAllText(Path.Combine(dir, AttemptsFile)), out int n) ? n : 0;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Called with the running version's folder. The started marker makes ChooseForLaunch return
    /// this folder from then on, whatever its attempt count.
    /// </summary>
    public static void MarkStarted(string appDir)
    {
        TryWrite(Path.Combine(appDir, StartedMarker), DateTime.UtcNow.ToString("O"));
        // Deleting the count only clears state that the started marker already overrides.
        // File.Delete does nothing when the file is missing.
        try { File.Delete(Path.Combine(appDir, AttemptsFile)); } catch (IOException) { }
    }

    /// <summary>Removes folders after an update: .partial folders of the running version or
    /// older, versions marked bad, and older versions except the newest ready one below the
    /// running version, which is kept to fall back to. Newer versions and the running one stay.
    /// Returns the folders that were removed.</summary>
    public static IReadOnlyList<string> Cleanup(string root, Version running)
    {
        var removed = new List<string>();
        if (!Directory.Exists(root)) return removed;
        var found = Directory.EnumerateDirectories(root)
            .Select(dir =>
            {
                string name = Path.GetFileName(dir);
                // A partial folder's version is read from its name without the suffix, so
                // "app-0.6.0.partial" counts as 0.6.0.
                bool partial = name.EndsWith(PartialSuffix, StringComparison.OrdinalIgnoreCase);
                return (dir, partial,
                        v: VersionOfFolder(partial ? name[..^PartialSuffix.Length] : name));
            })
            .Where(x => x.v != null)
            .OrderByDescending(x => x.v!)
            .ToList();
        // Because the folders are sorted newest first, the first ready one below the running
        // version is the newest fallback, and this flag keeps every later one from being kept.
        bool keptFallback = false;
        foreach (var (dir, partial, v) in found)
        {
            // Example with 0.5.12 running: app-0.6.0 is kept, app-0.5.12 is kept, ready app-0.5.11
            // is kept as the fallback, app-0.5.10 is removed, and app-0.5.9.partial is removed.
            // The bad check comes before the newer check, so a newer version marked bad is removed
            // too.
            bool del;
            if (partial) del = v! <= running;     // <= : a .partial of the running version is never its own
            else if (v! == running) del = false;
            else if (File.Exists(Path.Combine(dir, BadMarker)))
                del = true;                       // marked bad means never again
            else if (v! > running) del = false;   // newer than the running version
            else if (!keptFallback && IsReady(dir))
            {
                keptFallback = true;              // newest usable version below us
                del = false;
            }
            else del = true;
            if (!del) continue;
            // A folder that can't be deleted stays on disk and is left out of the returned list.
            try { Directory.Delete(dir, recursive: true); removed.Add(dir); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    /// <summary>Lowercase hex SHA-256 of a file, the only hash the manifest contract uses.</summary>
    public static async Task<string> HashAsync(string path, CancellationToken ct = default)
    {
        // FileShare.Read lets other readers open the file while it is hashed but keeps writers
        // out. The 64 KiB buffer and async mode suit large game files.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1 << 16, useAsync: true);
        // Gives 64 lowercase hex characters; manifests are compared to it as plain strings, so
        // they must use the same case.
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(fs, ct));
    }

    /// <summary>Every file in <paramref name="dir"/> with its path relative to it, in one contract
    /// (forward slashes, markers excluded: <see cref="ReadyMarker"/>, <see cref="StartedMarker"/>,
    /// <see cref="BadMarker"/>, <see cref="AttemptsFile"/> and <see cref="ReleaseFile"/> belong to
    /// the installation, not the build), shared by the check and the manifest generator so a
    /// build and what's verified against it can't disagree about what's inside.</summary>
    public static async Task<List<LayoutFile>> ListAsync(string dir, CancellationToken ct = default)
    {
        string root = Path.GetFullPath(dir);
        var files = new List<LayoutFile>();
        // Ordinal ordering gives the same file order on every machine whatever its culture, so
        // lists produced by the manifest generator and by the check line up.
        foreach (string f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                     .Order(StringComparer.Ordinal))
        {
            // Windows separators become forward slashes to match the manifest contract.
            string rel = Path.GetRelativePath(root, f).Replace('\\', '/');
            // Markers are matched only as top-level names, so a file "sub/.ready" is still listed
            // as content.
            if (IsMarker(rel)) continue;
            files.Add(new LayoutFile(rel, new FileInfo(f).Length, await HashAsync(f, ct)));
        }
        return files;
    }

    /// <summary>Per-machine state inside a version folder, never part of its content.</summary>
    public static bool IsMarker(string relativePath) => relativePath == ReadyMarker
        || relativePath == StartedMarker || relativePath == AttemptsFile
        || relativePath == BadMarker || relativePath == ReleaseFile;

    /// <summary>Installs from the setup EXE's folder: copies the app version the setup carries
    /// into its own folder and checks it file by file, copies the bootstrap files to the root
    /// and records their list, and returns the version folder.</summary>
    public static async Task<string> InstallAsync(string setupDir, string root, CancellationToken ct = default)
    {
        // A file that contains only the JSON literal null deserializes to null and is reported as
        // empty.
        var setup = JsonSerializer.Deserialize<SetupInfo>(
            await File.ReadAllTextAsync(Path.Combine(setupDir, SetupFile), ct))
            ?? throw new InvalidDataException($"{SetupFile} is empty.");
        // Checking the version before it is used in folder names keeps the version text from
        // adding path parts.
        if (ParseVersion(setup.Version) == null)
            throw new InvalidDataException($"{SetupFile} has no valid version.");
        string source = Path.Combine(setupDir, FolderName(setup.Version));

        // A trailing separator is trimmed so that "D:\Games\" and "D:\Games" compare equal, while a
        // drive root such as "D:\" keeps its own; the comparison ignores case, as Windows paths do.
        string srcFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(setupDir));
        string rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // copying the setup into its own folder would read and write the same files
        if (string.Equals(srcFull, rootFull, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Setup is already running from the install folder.");
        // never install over a folder with someone else's files in it
        if (Directory.Exists(rootFull) && Directory.EnumerateFileSystemEntries(rootFull).Any() && !IsInstallRoot(rootFull))
            throw new IOException($"{rootFull} isn't empty and isn't a TaltaTia install. Pick an empty folder.");

        Directory.CreateDirectory(rootFull);
        string target = Path.Combine(rootFull, FolderName(setup.Version));
        // When this version is already ready, the copy is skipped but the bootstrap files below
        // are still copied and checked again.
        if (!IsReady(target))
        {
            string partial = target + PartialSuffix;
            // A partial folder left by an interrupted run is removed first, so its files cannot
            // mix with this copy.
            if (Directory.Exists(partial)) Directory.Delete(partial, recursive: true);
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true); // not ready: failed install, safe
            foreach (var f in setup.Files)
            {
                ct.ThrowIfCancellationRequested();
                // Inside throws for entries that point outside the folder, such as "../x", which
                // stops the install.
                string src = Inside(source, f.Path), dst = Inside(partial, f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(src, dst, overwrite: true);
                // The size comparison is cheap and runs first. When a check fails, the .partial
                // folder is left behind, and the next run deletes it at the top of this block.
                if (new FileInfo(dst).Length != f.Size || await HashAsync(dst, ct) != f.Sha256)
                    throw new InvalidDataException($"{f.Path} is damaged in this setup. Download it again.");
            }
            // The release copy is a marker, so it is absent from the checked file list and is
            // copied only after the check passes.
            if (File.Exists(Path.Combine(source, ReleaseFile)))
                File.Copy(Path.Combine(source, ReleaseFile), Path.Combine(partial, ReleaseFile));
            // If the process stops between the rename and the marker write, the folder exists but
            // is not ready, and the next install deletes it.
            Directory.Move(partial, target);
            await File.WriteAllTextAsync(Path.Combine(target, ReadyMarker), setup.Version, ct);
        }

        // install.json last, once the bootstrap files are in place
        foreach (var f in setup.Bootstrap)
        {
            // Bootstrap paths are held inside the root by the same Inside check.
            string dst = Inside(rootFull, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(Inside(setupDir, f.Path), dst, overwrite: true);
            // Bootstrap files are checked by hash only, not by size.
            if (await HashAsync(dst, ct) != f.Sha256)
                throw new InvalidDataException($"{f.Path} is damaged in this setup. Download it again.");
        }
        // Once this file exists, IsInstallRoot accepts the folder, so running the setup again into
        // the same root passes the not-empty check.
        await File.WriteAllTextAsync(Path.Combine(rootFull, InstallFile),
            JsonSerializer.Serialize(new InstallInfo(setup.Bootstrap.Select(f => f.Path).ToList())), ct);
        return target;
    }

    /// <summary>So a folder being uninstalled, or an update targeted at one, can't be one that
    /// was never ours.</summary>
    public static bool IsInstallRoot(string root) => File.Exists(Path.Combine(root, InstallFile))
        || (File.Exists(Path.Combine(root, StubName)) && Directory.EnumerateDirectories(root, Prefix + "*").Any());

    /// <summary>Deletes the version folders, complete and partial, and returns the files at the
    /// root that the install owns, <see cref="InstallFile"/> included, for the caller to
    /// remove.</summary>
    public static List<string> Uninstall(string root)
    {
        // A missing install.json throws before anything is deleted.
        var info = JsonSerializer.Deserialize<InstallInfo>(File.ReadAllText(Path.Combine(root, InstallFile)))
            ?? throw new InvalidDataException($"{InstallFile} is empty.");
        // The prefix filter is followed by a strict version check, so a folder such as "app-notes"
        // whose name doesn't parse is left alone.
        foreach (string dir in Directory.EnumerateDirectories(root, Prefix + "*"))
            if (VersionOfFolder(Path.GetFileName(dir).Replace(PartialSuffix, "", StringComparison.OrdinalIgnoreCase)) != null)
                Directory.Delete(dir, recursive: true);
        // Recorded paths are resolved with Inside, which throws for a path outside the root. Only
        // files that still exist are returned, and this method deletes none of them.
        var owned = info.Files.Select(f => Inside(root, f)).Where(File.Exists).ToList();
        owned.Add(Path.Combine(root, InstallFile));
        return owned;
    }

    /// <summary>Replaces the install's bootstrap files from a version folder that arrived
    /// through an update, where they differ, and adds new ones to the install's file list.
    /// Each file is copied beside its target first and then moved into place. Returns the
    /// relative paths that were replaced.</summary>
    public static IReadOnlyList<string> RefreshBootstrap(string root, string appDir)
    {
        var replaced = new List<string>();
        string bootstrapDir = Path.Combine(appDir, BootstrapFolder);
        string installFile = Path.Combine(root, InstallFile);
        // Without a bootstrap folder holding the app executable, or without install.json, nothing
        // is copied and install.json is not rewritten.
        if (!Directory.Exists(bootstrapDir) || !File.Exists(Path.Combine(bootstrapDir, AppExecutable)) || !File.Exists(installFile))
            return replaced;
        var info = JsonSerializer.Deserialize<InstallInfo>(File.ReadAllText(installFile)) ?? new InstallInfo([]);
        var files = new List<string>(info.Files);
        var staged = new List<(string New, string Dest, string Relative)>();
        try
        {
            foreach (string src in Directory.EnumerateFiles(bootstrapDir, "*", SearchOption.AllDirectories))
            {
                // Relative paths use forward slashes and are matched ignoring case, as they are
                // stored in install.json.
                string rel = Path.GetRelativePath(bootstrapDir, src).Replace(Path.DirectorySeparatorChar, '/');
                string dst = Inside(root, rel);
                if (!files.Contains(rel, StringComparer.OrdinalIgnoreCase)) files.Add(rel);
                // Files whose content already matches are skipped and are not included in the
                // returned list.
                if (File.Exists(dst) && SameContent(src, dst)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                // Staging beside the target keeps the later move in one directory, and every copy
                // finishes before any target is touched.
                File.Copy(src, dst + ".new", overwrite: true);
                staged.Add((dst + ".new", dst, rel));
            }
            // A copy failure leaves every target unchanged. A failure partway through the moves
            // keeps the moves already made, and only those appear in the result.
            foreach (var (tmp, dest, rel) in staged)
            {
                File.Move(tmp, dest, overwrite: true);
                replaced.Add(rel);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // a bootstrap file that can't be replaced keeps its old content
        }
        finally
        {
            // After a successful move the temporary file is gone, and File.Delete ignores a
            // missing file, so this removes only leftovers.
            foreach (var (tmp, _, _) in staged)
                try { File.Delete(tmp); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // Files are only ever added, so a different count means new entries and is the only case
        // in which install.json is rewritten.
        if (files.Count != info.Files.Count)
            TryWrite(installFile, JsonSerializer.Serialize(new InstallInfo(files)));
        return replaced;
    }

    private static bool SameContent(string a, string b)
    {
        // Files of different lengths differ without reading them; otherwise both SHA-256 digests
        // are compared byte by byte.
        if (new FileInfo(a).Length != new FileInfo(b).Length) return false;
        using var fa = File.OpenRead(a);
        using var fb = File.OpenRead(b);
        return SHA256.HashData(fa).AsSpan().SequenceEqual(SHA256.HashData(fb));
    }

    /// <summary><paramref name="relative"/> resolved against <paramref name="dir"/>, and refuses
    /// to look outside it. The name comes out of a JSON file that a damaged download or a
    /// hostile source could write as anything.</summary>
    public static string Inside(string dir, string relative)
    {
        // The trailing separator stops a sibling from passing the prefix test: with base
        // "C:\root\", the path "C:\rootX\a" fails.
        string baseDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // GetFullPath resolves ".." segments, so "../a" ends outside the base and is refused. An
        // absolute name replaces the base in Path.Combine and is refused unless it lies inside the
        // folder.
        string full = Path.GetFullPath(Path.Combine(baseDir, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unsafe file name: " + relative);
        return full;
    }

    private static void TryWrite(string path, string text)
    {
        // Write failures are swallowed, so a marker or count that can't be written never stops a
        // launch or an update.
        try { File.WriteAllText(path, text); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>What the setup EXE carries: its version, the files of that version (the same list
/// as an update's, so the same check applies), and the bootstrap files for the install's
/// root.</summary>
public sealed record SetupInfo(string Version, List<LayoutFile> Files, List<LayoutFile> Bootstrap);

/// <summary>What's at an install's root: the bootstrap files the install owns.</summary>
public sealed record InstallInfo(List<string> Files);
