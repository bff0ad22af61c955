/*
 * STAND-IN server (see Program.cs). Builds and their content: a content store of files named by
 * SHA-256 (under the data folder, emptied at start since the builds that name them live in memory),
 * the resumable upload the launcher's UploadBlobAsync speaks, publishing and the live build, and
 * the player's side: install manifests signed with the server's own P-256 key (kept on disk across
 * restarts, its public half served at the signing-key route) and build files with Range support.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.Features;
using TaltaTia.Contracts;

namespace TaltaTia.Server;

public sealed class Build
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid GameId { get; init; }
    public required string Version { get; init; }
    public required string Executable { get; set; }
    public required List<BuildFileDto> Files { get; set; }
    public DateTime CreatedUtc { get; init; }
    public DateTime? PublishedUtc { get; set; }
}

public sealed partial class Store
{
    public Dictionary<Guid, Build> Builds { get; } = [];
    /// <summary>Blobs a request is writing right now, so two uploads of one file don't interleave.</summary>
    private readonly HashSet<string> _uploading = [];
    private ECDsa? _signingKey;

    private string BlobDir => Path.GetFullPath(Path.Combine(DataDir, "blobs"));

    /// <summary>Empties the content store; the builds and media that named its files are gone.</summary>
    public void ClearContent()
    {
        if (Directory.Exists(BlobDir)) Directory.Delete(BlobDir, true);
        Directory.CreateDirectory(BlobDir);
    }

    public string BlobPath(string sha) => Path.Combine(BlobDir, sha);
    public bool HasBlob(string sha) => File.Exists(BlobPath(sha));
    private string PartPath(string sha) => Path.Combine(BlobDir, sha + ".part");
    public string TempPath() => Path.Combine(BlobDir, Guid.NewGuid().ToString("N") + ".tmp");

    /// <summary>Moves a checked file into the content store under its hash.</summary>
    public void KeepBlob(string path, string sha) => File.Move(path, BlobPath(sha), overwrite: true);

    /// <summary>The manifest signing key: created on first use and kept in the data folder, so a
    /// restarted server signs with the key the launchers pinned.</summary>
    public ECDsa SigningKey
    {
        get
        {
            if (_signingKey is not null) return _signingKey;
            var path = Path.Combine(DataDir, "manifest-signing-key.pem");
            var key = ECDsa.Create();
            if (File.Exists(path)) key.ImportFromPem(File.ReadAllText(path));
            else
            {
                key.GenerateKey(ECCurve.NamedCurves.nistP256);
                File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
            }
            return _signingKey = key;
        }
    }

    public StudioBuildDto StudioBuild(Build b) => new(b.Id, b.Version, b.Executable, b.Files.Count, b.Files.Sum(f => f.Size),
        b.CreatedUtc, b.PublishedUtc, Games[b.GameId].LiveBuildId == b.Id);

    public BuildDto BuildReply(Build b) => new(b.Id, b.GameId, b.Version, b.Executable, b.Files.Count, b.Files.Sum(f => f.Size),
        b.PublishedUtc is not null, b.CreatedUtc, b.PublishedUtc, b.Files.Select(f => f.Sha256).Distinct().Where(s => !HasBlob(s)).ToList());

    public List<StudioBuildDto> BuildListOf(Guid gameId)
        => Builds.Values.Where(b => b.GameId == gameId).OrderByDescending(b => b.CreatedUtc).Select(StudioBuild).ToList();

    /// <summary>A build of the caller's studio and one of its files by hash; 404 otherwise.</summary>
    private (Build Build, BuildFileDto File) OwnBuildFile(Account me, Guid buildId, string sha)
    {
        if (!Builds.TryGetValue(buildId, out var b)) throw new ApiError(404, "No such build.");
        OwnGame(me, b.GameId);
        var file = b.Files.FirstOrDefault(f => f.Sha256 == sha) ?? throw new ApiError(404, "That file isn't part of this build.");
        if (b.PublishedUtc is not null) throw new ApiError(409, "This build is already published.");
        return (b, file);
    }

    private UploadStatusDto UploadStatus(string sha, long size)
        => HasBlob(sha) ? new(sha, size, size, true) : new(sha, size, File.Exists(PartPath(sha)) ? new FileInfo(PartPath(sha)).Length : 0, false);

    public UploadStatusDto UploadStatusOf(Account me, Guid buildId, string sha) => UploadStatus(sha, OwnBuildFile(me, buildId, sha).File.Size);

    /// <summary>One slice of a blob, sent with Content-Range from what the server holds; the
    /// whole blob's SHA-256 is checked once the last byte is in.</summary>
    public async Task<UploadStatusDto> UploadChunk(Guid buildId, string sha, HttpContext http)
    {
        long size, from;
        lock (Sync)
        {
            size = OwnBuildFile(Me(http), buildId, sha).File.Size;
            var status = UploadStatus(sha, size);
            if (status.Complete) return status;
            from = status.Received;
            if (!_uploading.Add(sha)) throw new ApiError(409, "This file is being uploaded by another request.");
        }
        try
        {
            if (!ContentRangeHeaderValue.TryParse(http.Request.Headers.ContentRange, out var range) || range.Unit != "bytes" || range.Length != size)
                throw new ApiError(400, $"Send a Content-Range of bytes from-to/{size}.");
            var start = range.From ?? from;
            var count = range.HasRange ? range.To!.Value - start + 1 : 0;
            if (start != from) throw new ApiError(409, $"The server holds {from:N0} bytes of this file; resume from there.");
            if (count > BuildRules.MaxChunkSize) throw new ApiError(413, "Send at most 64 MB at a time.");
            if (count < 0 || start + count > size || (http.Request.ContentLength ?? 0) != count) throw new ApiError(400, "The body doesn't match its Content-Range.");
            http.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = BuildRules.MaxChunkSize;
            // Appended as it arrives: a dropped connection keeps what came, and the next status says so.
            await using (var part = new FileStream(PartPath(sha), FileMode.Append))
                await http.Request.Body.CopyToAsync(part, http.RequestAborted);
            var received = new FileInfo(PartPath(sha)).Length;
            if (received == size)
            {
                string actual;
                await using (var part = File.OpenRead(PartPath(sha)))
                    actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(part, http.RequestAborted));
                if (actual != sha)
                {
                    File.Delete(PartPath(sha));
                    throw new ApiError(400, "The uploaded file doesn't match its SHA-256. Upload it again.");
                }
                KeepBlob(PartPath(sha), sha);
            }
            return UploadStatus(sha, size);
        }
        finally
        {
            lock (Sync) _uploading.Remove(sha);
        }
    }

    /// <summary>Where the caller stands with a game they may install: 403 unless it is in their library.</summary>
    public Game EntitledGame(Account me, Guid gameId)
    {
        if (!Games.TryGetValue(gameId, out var g)) throw new ApiError(404, "No such game.");
        if (!Owns(me.Id, gameId)) throw new ApiError(403, "This game isn't in your library.");
        return g;
    }
}

public static class BuildEndpoints
{
    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        store.ClearContent();

        app.MapGet("/api/developer/games/{gameId:guid}/builds", (Guid gameId, HttpContext http) =>
        {
            lock (store.Sync)
            {
                store.OwnGame(store.Me(http), gameId);
                return store.BuildListOf(gameId);
            }
        });

        app.MapPost("/api/developer/games/{gameId:guid}/builds", (Guid gameId, CreateBuildRequest req, HttpContext http) =>
        {
            var files = req.Files ?? [];
            if (BuildRules.Validate(req.Version, req.Executable, files) is { } problem) throw ApiError.Invalid("Files", problem);
            lock (store.Sync)
            {
                var g = store.OwnGame(store.Me(http), gameId);
                // The same version again is the same build: a dropped upload carries on where it stopped.
                var build = store.Builds.Values.FirstOrDefault(b => b.GameId == g.Id && b.Version == req.Version);
                if (build?.PublishedUtc is not null) throw new ApiError(409, $"Version {req.Version} is already published. Give the new build a new version.");
                if (build is null)
                {
                    build = new Build { GameId = g.Id, Version = req.Version, Executable = req.Executable, Files = files, CreatedUtc = store.Now };
                    store.Builds[build.Id] = build;
                }
                build.Executable = req.Executable;
                build.Files = files;
                return store.BuildReply(build);
            }
        });

        app.MapGet("/api/developer/builds/{buildId:guid}/uploads/{sha}", (Guid buildId, string sha, HttpContext http) =>
        {
            lock (store.Sync) return store.UploadStatusOf(store.Me(http), buildId, sha);
        });

        app.MapPut("/api/developer/builds/{buildId:guid}/uploads/{sha}", (Guid buildId, string sha, HttpContext http) => store.UploadChunk(buildId, sha, http));

        app.MapPost("/api/developer/builds/{buildId:guid}/publish", (Guid buildId, HttpContext http) =>
        {
            lock (store.Sync)
            {
                var me = store.Me(http);
                if (!store.Builds.TryGetValue(buildId, out var b)) throw new ApiError(404, "No such build.");
                var g = store.OwnGame(me, b.GameId);
                var missing = b.Files.Select(f => f.Sha256).Distinct().Count(s => !store.HasBlob(s));
                if (missing > 0) throw new ApiError(409, $"{missing} file(s) of this build haven't been uploaded yet.");
                b.PublishedUtc ??= store.Now;
                g.LiveBuildId = b.Id;
                return store.BuildReply(b);
            }
        });

        app.MapPut("/api/developer/games/{gameId:guid}/live-build", (Guid gameId, SetLiveBuildRequest req, HttpContext http) =>
        {
            lock (store.Sync)
            {
                var g = store.OwnGame(store.Me(http), gameId);
                if (!store.Builds.TryGetValue(req.BuildId, out var b) || b.GameId != g.Id) throw new ApiError(404, "No such build of this game.");
                if (b.PublishedUtc is null) throw new ApiError(409, "Only a published build can go live.");
                g.LiveBuildId = b.Id;
                return store.BuildListOf(g.Id);
            }
        });

        // ----- Installs
        app.MapGet("/api/distribution/signing-key", () =>
        {
            lock (store.Sync) return LauncherReleases.PublicKeyOf(store.SigningKey);
        });

        app.MapGet("/api/library/{gameId:guid}/manifest", (Guid gameId, HttpContext http) =>
        {
            lock (store.Sync)
            {
                var g = store.EntitledGame(store.Me(http), gameId);
                if (g.LiveBuildId is not { } live) throw new ApiError(404, "The developer hasn't released a build yet.");
                var b = store.Builds[live];
                var key = LauncherReleases.PublicKeyOf(store.SigningKey);
                var signature = Convert.ToBase64String(store.SigningKey.SignData(
                    ManifestSigning.CanonicalBytes(g.Id, b.Id, b.Version, b.Executable, b.Files), HashAlgorithmName.SHA256));
                return new InstallManifestDto(g.Id, g.Slug, g.Title, b.Id, b.Version, b.Executable, b.Files, signature, key.KeyId);
            }
        });

        app.MapGet("/api/library/{gameId:guid}/builds/{buildId:guid}/files/{sha}", (Guid gameId, Guid buildId, string sha, HttpContext http) =>
        {
            lock (store.Sync)
            {
                store.EntitledGame(store.Me(http), gameId);
                if (!store.Builds.TryGetValue(buildId, out var b) || b.GameId != gameId || b.PublishedUtc is null || b.Files.All(f => f.Sha256 != sha))
                    throw new ApiError(404, "That file isn't part of a released build of this game.");
                return Results.File(store.BlobPath(sha), "application/octet-stream", enableRangeProcessing: true);
            }
        });

        app.MapGet("/api/launcher/releases/latest", () => Results.NoContent());
    }
}
