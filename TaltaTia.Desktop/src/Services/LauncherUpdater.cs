/*
 * Decides whether a launcher release offered by the source may be applied, downloads it into a
 * versioned folder under the install root, and starts the installed launcher so the running copy
 * can exit. The usual order is CheckAsync, DownloadAsync, StartRestart, then MarkStarted once the
 * restart has succeeded. ReadyUpdate and StartRestart read finished folders back off the disk
 * instead of keeping state between calls. Problem is the single gate, and both CheckAsync and
 * DownloadAsync run it, so a release passed straight to DownloadAsync is still checked.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.Json;
using TaltaTia.Contracts;
using TaltaTia.Updates;

namespace TaltaTia.Desktop.Services;

/// <summary>
/// The app keeping itself current: looking for a newer version, downloading it
/// into a folder of its own, and starting that copy so this one can exit.
///
/// The trust model is the game's, with the same bundled key - so there is no
/// update that needs trusting before it has been verified. A build only applies
/// when its manifest is signed by a key this copy was shipped with, every file
/// in it matches the recorded hash, and - because a valid signature for an old
/// build is exactly what a rollback looks like - its version is strictly newer.
/// </summary>
public sealed class LauncherUpdater(ILauncherReleaseSource source, IReadOnlyList<SigningKeyDto> trustedKeys, string appDir, string currentVersion)
{
    /// <summary>Starting a program - a field so a test does not have to launch one.</summary>
    public Func<ProcessStartInfo, bool> StartProcess { get; set; } = psi =>
    {
        // The process handle is disposed at once, and only whether Process.Start returned one is
        // reported, so the launched program runs on by itself.
        using var process = Process.Start(psi);
        return process is not null;
    };

    /// <summary>
    /// Keys that fail the consistency check are dropped here, so an empty or wholly malformed key
    /// list leaves CanUpdate false.
    /// </summary>
    public IReadOnlyList<SigningKeyDto> TrustedKeys { get; } =
        trustedKeys.Where(ManifestSigning.IsConsistent).ToList();

    public string CurrentVersion { get; } = currentVersion;

    /// <summary>
    /// The folder the installed copies live in - or null when this copy is not an
    /// installed one. Everything below keys off it.
    /// </summary>
    public string? InstallRoot { get; } = LauncherLayout.RootOf(Path.GetFullPath(appDir));
    /// <summary>
    /// Kept as a full path so the running copy's files can be found for reuse during downloads and
    /// its folder can be marked in MarkStarted.
    /// </summary>
    private readonly string _appDir = Path.GetFullPath(appDir);

    public bool IsInstalled => InstallRoot is not null;

    /// <summary>
    /// Whether an update can be taken at all. A build with no trusted key is never
    /// offered - a manifest someone signed with their own key is exactly what it
    /// must not accept.
    /// </summary>
    public bool CanUpdate => IsInstalled && TrustedKeys.Count > 0;

    /// <summary>What keeps the button disabled, or null when it should work.</summary>
    public string? DisabledReason =>
        !IsInstalled ? "Updates apply to installed copies of TaltaTia (this one runs from a development or copied folder)."
        : TrustedKeys.Count == 0 ? "This build has no release key, so it can't verify updates."
        : null;

    /// <summary>
    /// <para>The version that <see cref="StartRestart"/> would move to, or null when
    /// nothing is ready. Read off the disk, so it is never wrong about a download
    /// that finished while this copy was running - what it computed at launch is.</para>
    /// </summary>
    public (string Version, string Folder)? ReadyUpdate()
    {
        // If the current version does not parse, nothing can be judged newer, so no update is
        // reported. Example: running 1.2.0 with ready folders for 1.1.0 and 1.3.0, only 1.3.0 is
        // above 1.2.0, so it is returned.
        if (InstallRoot is null || !LauncherReleases.TryParseVersion(CurrentVersion, out var current))
            return null;
        var next = LauncherLayout.ReadyVersions(InstallRoot).FirstOrDefault(v => v.Version > current);
        // When nothing qualifies, FirstOrDefault returns the default tuple, whose Dir is null,
        // and that is the test for none here.
        return next.Dir is null ? null : (LauncherLayout.Format(next.Version), next.Dir);
    }

    /// <summary>Every reason this release cannot be applied, or null when it can.</summary>
    public string? Problem(LauncherReleaseDto r, string channel)
    {
        // The checks run in a fixed order and only the first failure is reported, so a release
        // that is both unsigned and for another platform is described only as unsigned.
        if (!LauncherReleases.Verify(r, TrustedKeys))
            return "it isn't signed by TaltaTia's release key";
        if (r.Platform != "win-x64")
            return "it's for another platform";
        if (!LauncherReleases.ChannelServes(channel, r.Channel))
            return "it's for another channel";
        if (!LauncherReleases.IsNewer(r.Version, CurrentVersion))
            return "it isn't newer than this version";
        if (r.Executable != "TaltaTia.exe")
            return "its program file is wrong";
        // No part of it may be a launcher marker either - one would let a copy that
        // has never been started be started, which is most of what this guards
        // against. The marker list is the only place that names these files.
        var fileProblem = BuildRules.Validate(r.Version, r.Executable, r.Files);
        // BuildRules' own message is carried inside the parentheses, while the marker test below
        // gives no detail.
        if (fileProblem is not null)
            return "its file list is invalid (" + fileProblem + ")";
        if (r.Files.Any(f => LauncherLayout.IsMarker(f.Path)))
            return "its file list is invalid";
        return null;
    }

    /// <summary>
    /// The newer release on <paramref name="channel"/>, or null when this copy is
    /// current. A release that is present but not acceptable is an error rather
    /// than an absence - quietly ignoring one would look like "no update".
    /// </summary>
    public async Task<LauncherReleaseDto?> CheckAsync(string channel, CancellationToken ct = default)
    {
        // The platform is asked for explicitly, and Problem checks the answer again, so a
        // mismatched release from the source is refused.
        var release = await source.GetLatestLauncherReleaseAsync(channel, "win-x64", ct);
        // A missing release, an unreadable version or one not newer than CurrentVersion counts as
        // up to date, and only a newer release that fails Problem throws.
        if (release is null || !LauncherReleases.TryParseVersion(release.Version, out _) ||
            !LauncherReleases.IsNewer(release.Version, CurrentVersion))
            return null;

        if (Problem(release, channel) is { } problem)
            throw new LauncherUpdateRejectedException(
                $"The server offered TaltaTia {release.Version}, but it was refused: {problem}.");
        return release;
    }

    /// <summary>
    /// Downloads <paramref name="r"/> beside the running copy and returns its folder.
    ///
    /// Resumable on the game's terms: a file already on disk with the right size and
    /// hash is not fetched again, a file that differs is taken from the copy that is
    /// running when that copy has the matching bytes, and anything else is downloaded
    /// and verified. A folder from a build that never finished is reused rather than
    /// rebuilt, and files in it that the build does not name are removed.
    ///
    /// The release record is the last thing written under <c>.partial</c>; the folder
    /// is then moved into place and marked ready.
    /// </summary>
    public async Task<string> DownloadAsync(
        LauncherReleaseDto r, string channel, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        // DisabledReason supplies the message, and when InstallRoot is null that is the
        // installed-copies text.
        if (InstallRoot is null)
            throw new InvalidOperationException(DisabledReason);
        if (Problem(r, channel) is { } problem)
            throw new LauncherUpdateRejectedException($"TaltaTia {r.Version} was refused: {problem}.");

        var target = Path.Combine(InstallRoot, LauncherLayout.FolderName(r.Version));
        // A folder already marked ready is returned untouched, so calling again after success
        // downloads nothing.
        if (LauncherLayout.IsReady(target))
            return target;

        var partial = target + ".partial";
        Directory.CreateDirectory(partial);

        // done counts bytes accounted for and total is the sum of manifest sizes. Example: with
        // files of 10 and 20 bytes, total is 30, and if the first is already present, done becomes
        // 10 and filesDone 1 before the second starts.
        var total = r.Files.Sum(f => f.Size);
        var done = 0L;
        var filesDone = 0;
        void Report(string? file) => progress?.Report(new InstallProgress(done, total, filesDone, r.Files.Count, file));

        foreach (var f in r.Files)
        {
            // Cancellation is checked between files, and within a file it is left to the token
            // passed to the helpers.
            ct.ThrowIfCancellationRequested();
            Report(f.Path);

            var dest = LauncherLayout.Inside(partial, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

            // The same relative path inside the running copy's folder is the source for files that
            // did not change.
            var running = LauncherLayout.Inside(_appDir, f.Path);

            // A file from a finished copy of this same build stays where it is.
            var have = File.Exists(dest) && new FileInfo(dest).Length == f.Size && await LauncherLayout.HashAsync(dest, ct) == f.Sha256;

            // The new build can be very like the old one, and a file that did not
            // change has nothing to download. Only the exact bytes are taken - the
            // file in the folder that is running is a copy that was made, so it is
            // read once more rather than borrowed.
            if (!have && File.Exists(running) && await InstallManager.CopyVerifiedAsync(running, dest, f, ct))
                have = true;

            if (!have)
            {
                // Ranges rather than one long connection, for the game's reason: a
                // dropped connection costs one piece, and proxies that give up on a
                // stalled connection a little while in stop mattering.
                await InstallManager.DownloadVerifiedAsync(f, dest,
                    (offset, t) => source.OpenLauncherFileAsync(r.Id, f.Sha256, offset, t),
                    n => { done += n; Report(f.Path); }, ct);
                // done is not raised by f.Size here because the progress callback already added
                // each received piece.
                filesDone++;
                Report(null);
                continue;
            }

            // A file that was kept or copied counts in full at once, with no per-piece reports.
            done += f.Size;
            filesDone++;
            Report(null);
        }

        // Anything else the folder holds belongs to an earlier build, and the manifest
        // is what names this one - so leftovers are removed rather than shipped in the
        // new folder and named in nothing.
        var wanted = r.Files.Select(f => LauncherLayout.Inside(partial, f.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The list is built before deleting so the directory is not changed while it is being
        // enumerated, and the path match ignores case.
        foreach (var stray in Directory.EnumerateFiles(partial, "*", SearchOption.AllDirectories)
                                       .Where(p => !wanted.Contains(p)).ToList())
            File.Delete(stray);

        // The version record last: a folder that has it is finished.
        await File.WriteAllTextAsync(Path.Combine(partial, ".release.json"),
            JsonSerializer.Serialize(r), ct);
        // A target without the ready marker is replaced, because Directory.Move needs a
        // destination that does not exist.
        if (Directory.Exists(target))
            Directory.Delete(target, recursive: true);
        // Until this move nothing exists under the final name, so an interrupted download leaves
        // only the .partial folder for the next attempt to resume.
        Directory.Move(partial, target);

        // And the marker that says the folder is ready to be started.
        await File.WriteAllTextAsync(Path.Combine(target, ".ready"), r.Version, ct);

        return target;
    }

    /// <summary>
    /// Starts the downloaded copy and returns - the caller is expected to exit, which
    /// is what lets the old build's files be replaced by the new ones the next time
    /// it starts. Returns false if the start did not happen (or was a test double).
    /// </summary>
    public bool StartRestart(IEnumerable<string>? args = null)
    {
        // It refuses unless a newer ready folder is found on disk, so a restart with nothing
        // downloaded never starts a program.
        if (InstallRoot is null || ReadyUpdate() is null) return false;
        // The program started is the TaltaTia.exe at the install root, not the one inside the
        // downloaded folder.
        var psi = new ProcessStartInfo(Path.Combine(InstallRoot, "TaltaTia.exe"))
        {
            WorkingDirectory = InstallRoot,
            // Started directly; the new copy is told which process to wait for
            // before it goes on.
            UseShellExecute = false,
        };
        psi.ArgumentList.Add("--wait-pid");
        // Example: from process 4321 with args ["--x"], the new program receives --wait-pid 4321
        // --x, and the invariant culture keeps the number free of locale formatting.
        psi.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        foreach (var a in args ?? [])
            psi.ArgumentList.Add(a);
        return StartProcess(psi);
    }

    /// <summary>
    /// Records that copies older than the one now running may be removed - once,
    /// however long ago this version was installed - and removes what the record
    /// already allowed. Called once, after the restart has succeeded.
    /// </summary>
    public void MarkStarted()
    {
        // Does nothing for an uninstalled copy or a version that does not parse.
        if (InstallRoot is null || !LauncherReleases.TryParseVersion(CurrentVersion, out var current)) return;
        // This copy's folder is marked first, and then Cleanup runs against the parsed running
        // version.
        LauncherLayout.MarkStarted(_appDir);
        LauncherLayout.Cleanup(InstallRoot, current);

        // Brings Installs/TaltaTia.exe up to date. A copy that can't be replaced
        // is simply left as it is.
        try { LauncherLayout.RefreshBootstrap(InstallRoot, _appDir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or JsonException) { }

        // The entry name moves with the version. A failure to tidy up - an
        // entry locked by the shell, a folder with nothing to write to - never
        // outlives the session that hit it.
        if (Apps is { } apps && OperatingSystem.IsWindows())
        {
            // The entry is refreshed with this copy's version string, the listed exceptions are
            // dropped, and any other exception still propagates.
            try { apps.Refresh(InstallRoot, CurrentVersion); }
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
        }
    }

    /// <summary>How TaltaTia appears in Apps &amp; features, or null when that is not yet a thing.</summary>
    public AppsEntry? Apps { get; init; }

    /// <summary>The version of the copy that is running - the version of the assembly, the only place the truth lives.</summary>
    public static string RunningVersion() =>
        LauncherLayout.Format(typeof(LauncherUpdater).Assembly.GetName().Version ?? new Version(1, 0, 0));

    /// <summary>Release keys shipped with this build, parsed the way the game's are.</summary>
    public static IReadOnlyList<SigningKeyDto> BuiltInKeys()
    {
        // The resource name must match the embedded file exactly, and a build without it gets an
        // empty list, which leaves CanUpdate false.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TaltaTia.release-keys.txt");
        if (stream is null) return [];
        using var reader = new StreamReader(stream);
        return ParseKeys(reader.ReadToEnd());
    }

    /// <summary>
    /// Parses the keys file: packed public keys, one per line, blank and '#' lines
    /// ignored. A line the keys themselves don't decode is ignored too - a malformed
    /// file must not be able to enrol one.
    /// </summary>
    public static IReadOnlyList<SigningKeyDto> ParseKeys(string text) =>
        text.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#'))
            .Select(l =>
            {
                // Trim removes a trailing \r, so CRLF files parse. A line that is not Base64
                // becomes null and is dropped by OfType, and the rest must still pass
                // IsConsistent. The key id is derived from the decoded bytes, and the line text
                // itself is kept as the key.
                try { return new SigningKeyDto(ManifestSigning.KeyIdOf(Convert.FromBase64String(l)), "ECDSA-P256-SHA256", l); }
                catch (FormatException) { return null; }
            })
            .OfType<SigningKeyDto>()
            .Where(ManifestSigning.IsConsistent)
            .ToList();
}

/// <summary>An update was offered and then refused - signature, platform, version, or channel.</summary>
public sealed class LauncherUpdateRejectedException(string message) : Exception(message);
