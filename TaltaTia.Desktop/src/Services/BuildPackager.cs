/*
 * Turns a game folder into an upload plan and pushes it to the server. ScanAsync walks the folder
 * in ordinal path order and hashes every file with SHA-256. It records each file's slash-separated
 * relative path, size and lowercase hex hash in a PackagedBuild, and picks a likely start
 * executable. It collects problems in a list instead of throwing. UploadAndPublishAsync validates
 * that plan, asks the API to create a build, uploads only the content the server reports missing,
 * and then publishes. The upload re-reads files through PathOf, so the folder must stay unchanged
 * between the two calls.
 */
using System.Security.Cryptography;
using TaltaTia.Contracts;

namespace TaltaTia.Desktop.Services;

/// <summary>
/// Hashes a loose game folder into the exact plan the server asked for.
/// </summary>
public sealed record PackagedBuild(
    string Folder,
    List<BuildFileDto> Files,
    List<string> Executables,
    string? SuggestedExecutable,
    List<string> Problems)
{
    /// <summary>
    /// Sums every entry, repeated content included, so it can be larger than the bytes an upload
    /// actually sends.
    /// </summary>
    public long TotalSize => Files.Sum(f => f.Size);
    /// <summary>
    /// Plan paths always use '/', so they are turned back into the local separator: "Data/a.pak"
    /// becomes Folder\Data\a.pak on Windows.
    /// </summary>
    public string PathOf(BuildFileDto f) => Path.Combine(Folder, f.Path.Replace('/', Path.DirectorySeparatorChar));
}

/// <summary>
/// BytesToSend and FilesToSend count only the content the server lacks, not the whole build; Stage
/// is the text shown for the current step.
/// </summary>
public sealed record UploadProgress(long BytesSent, long BytesToSend, int FilesSent, int FilesToSend, string Stage);

public static class BuildPackager
{
    /// <summary>.exes like this aren't the game — they're passed over when suggesting which one to start.</summary>
    private static readonly string[] NotTheGame =
        ["crash", "prereq", "redist", "setup", "unins", "cefsubprocess", "vc_redist", "dxsetup", "helper"];

    public static async Task<PackagedBuild> ScanAsync(string folder, IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
    {
        // Made absolute so the relative paths computed below and PackagedBuild.Folder agree.
        folder = Path.GetFullPath(folder);
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);

        // Skipping reparse points and devices keeps the walk to plain files. IgnoreInaccessible
        // false lets an unreadable entry throw rather than quietly drop out of the plan.
        var opt = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.Device | FileAttributes.ReparsePoint,
            IgnoreInaccessible = false,
        };

        // .taltatia is our bookkeeping writing into the user's folder — never part of the plan.
        var paths = Directory.EnumerateFiles(folder, "*", opt)
            .Select(p => (Full: p, Rel: Path.GetRelativePath(folder, p).Replace(Path.DirectorySeparatorChar, '/')))
            .Where(p => !p.Rel.StartsWith(".taltatia/", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Rel, StringComparer.Ordinal)
            .ToList();

        var files = new List<BuildFileDto>();
        var problems = new List<string>();

        for (var i = 0; i < paths.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (full, rel) = paths[i];
            // An unsafe name is reported and skipped, not fatal: it ends up in Problems and is
            // absent from Files.
            if (!BuildRules.IsSafeRelativePath(rel)) { problems.Add("Can't ship this file name: " + rel); continue; }

            await using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
            var hash = await SHA256.HashDataAsync(stream, ct);
            // Length is read from the same stream that was hashed, so size and hash describe one
            // read of the file.
            files.Add(new BuildFileDto(rel, stream.Length, Convert.ToHexStringLower(hash)));
            // Reported after each hashed file, such as (3, 10) after the third of ten; skipped
            // names don't report, so Done can jump.
            progress?.Report((i + 1, paths.Count));
        }

        // Shallower paths sort first, then case-insensitive by name, so a root "Game.exe" comes
        // before "bin/Game.exe".
        var executables = files.Select(f => f.Path)
            .Where(p => p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Count(c => c == '/'))
            .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The first executable whose file name contains none of the NotTheGame words wins. If
        // every one matches, the shallowest is still suggested, and the result is null only when
        // there are none.
        var suggested = executables.FirstOrDefault(p => !NotTheGame.Any(n => Path.GetFileName(p).Contains(n, StringComparison.OrdinalIgnoreCase)))
                     ?? executables.FirstOrDefault();

        if (files.Count == 0) problems.Add("The folder is empty.");
        if (executables.Count == 0) problems.Add("No .exe found. Pick the folder that contains your packaged Windows game.");

        return new PackagedBuild(folder, files, executables, suggested, problems);
    }

    /// <summary>
    /// Negotiate, then send only what's missing, then publish. Safe to call again after a dropped
    /// connection: blobs already on the server cost nothing, and re-creating returns the same pending build.
    /// </summary>
    public static async Task<BuildDto> UploadAndPublishAsync(
        TaltaTiaApiClient api, Guid gameId, string version, string executable,
        PackagedBuild build, IProgress<UploadProgress>? progress = null, CancellationToken ct = default)
    {
        // Checked locally before any network call, so a bad version or executable fails without
        // creating a build.
        var invalid = BuildRules.Validate(version, executable, build.Files);
        if (invalid is not null) throw new ApiException(invalid);

        progress?.Report(new(0, 0, 0, 0, "Creating build"));
        // The full file list goes up; the server answers with the hashes it still needs.
        var created = await api.CreateBuildAsync(gameId, new CreateBuildRequest(version, executable, build.Files), ct);

        // missingBlobs are SHAs, and two files can share one — send each distinct content once.
        var bySha = build.Files.GroupBy(f => f.Sha256).ToDictionary(g => g.Key, g => g.First());
        // Each SHA the server lists must come from this plan, or the dictionary lookup throws
        // KeyNotFoundException.
        var todo = created.MissingBlobs.Select(s => bySha[s]).ToList();
        var toSend = todo.Sum(f => f.Size);
        long sent = 0;
        var filesSent = 0;

        foreach (var f in todo)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new(sent, toSend, filesSent, todo.Count, "Uploading " + f.Path));
            // Chunk callbacks report before plus this file's server-side count, so progress never
            // double counts. Afterwards sent jumps to before plus the file size, whatever the last
            // callback said.
            var before = sent;
            await api.UploadBlobAsync(created.Id, f.Sha256, build.PathOf(f),
                onServer => progress?.Report(new(before + onServer, toSend, filesSent, todo.Count, "Uploading " + f.Path)), ct);
            sent = before + f.Size;
            filesSent++;
        }

        progress?.Report(new(sent, toSend, filesSent, todo.Count, "Publishing"));
        // Publishing is reached only after every missing blob has been sent without an exception.
        return await api.PublishBuildAsync(created.Id, ct);
    }
}
