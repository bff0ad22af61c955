/*
 * Keeps the media of catalogue store pages on disk, one folder per game slug under the cache root,
 * each file named by its published SHA-256. A file is read through the API client, hashed as it is
 * written to a temporary name, and moved into place only when the hash matches; a file already in
 * place is used without asking the server again. PrepareAsync turns a store page into a
 * ShowcaseGame with every file fetched; failures come out as ApiException.
 */
using System.Security.Cryptography;
using TaltaTia.Contracts;

namespace TaltaTia.Desktop.Services;

public sealed class StorePageCache(TaltaTiaApiClient api, string root)
{
    /// <summary>
    /// The page with its header, screenshots and videos on disk. Draft pages come only with
    /// <paramref name="allowUnpublished"/>, and their files through the developer's preview route.
    /// </summary>
    public async Task<ShowcaseGame> PrepareAsync(GameDetailDto detail, bool allowUnpublished = false)
    {
        if (!detail.IsPublished && !allowUnpublished)
            throw new ApiException(detail.Title + " isn't in the store yet.");
        string? header = null;
        var media = new List<ShowcaseMedia>();
        foreach (var m in detail.Media ?? [])
        {
            var file = Path.GetFileName(await FetchCoreAsync(detail.Id, detail.Slug, m.Id, m.Sha256, allowUnpublished));
            if (m.Kind == MediaRules.Header) header ??= file;
            else media.Add(new ShowcaseMedia(file, MediaRules.KindIsVideo(m.Kind), string.IsNullOrEmpty(m.Caption) ? null : m.Caption));
        }
        return new ShowcaseGame
        {
            Title = detail.Title,
            Slug = detail.Slug,
            Tagline = detail.ShortDescription,
            Developer = string.IsNullOrEmpty(detail.DeveloperName) ? null : detail.DeveloperName,
            ReleaseNote = string.IsNullOrEmpty(detail.ReleaseNote) ? null : detail.ReleaseNote,
            MinimumRequirements = string.IsNullOrEmpty(detail.MinimumRequirements) ? null : detail.MinimumRequirements,
            RecommendedRequirements = string.IsNullOrEmpty(detail.RecommendedRequirements) ? null : detail.RecommendedRequirements,
            Description = MediaRules.Paragraphs(detail.Description),
            Features = detail.Features ?? [],
            Genres = detail.Genres ?? [],
            Media = media,
            Header = header,
            Root = GameFolder(detail.Slug),
            Catalog = detail,
        };
    }

    /// <summary>A catalogue card's header art on disk; null when it has none or it can't be had.</summary>
    public async Task<string?> HeaderAsync(GameSummaryDto game)
    {
        if (game.HeaderMediaId is not { } id || string.IsNullOrEmpty(game.HeaderSha256)) return null;
        try { return await FetchCoreAsync(game.Id, game.Slug, id, game.HeaderSha256, preview: false); }
        catch (Exception e) when (e is ApiException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// One file of a game on disk. A studio thumbnail (<paramref name="thumbnail"/>) is read through
    /// the developer's preview route, since its game may not be published.
    /// </summary>
    public Task<string> FetchAsync(Guid gameId, string slug, Guid mediaId, string sha256, bool thumbnail)
        => FetchCoreAsync(gameId, slug, mediaId, sha256, preview: thumbnail);

    private string GameFolder(string slug) => Path.Combine(root, slug);

    private async Task<string> FetchCoreAsync(Guid gameId, string slug, Guid mediaId, string sha256, bool preview)
    {
        sha256 = sha256.ToLowerInvariant();
        var dir = GameFolder(slug);
        Directory.CreateDirectory(dir);
        if (Directory.EnumerateFiles(dir, sha256 + ".*").FirstOrDefault(p => !p.EndsWith(".part")) is { } cached) return cached;

        using var resp = await api.OpenMediaAsync(gameId, mediaId, preview);
        var path = Path.Combine(dir, sha256 + MediaRules.ExtensionOf(resp.Content.Headers.ContentType?.MediaType ?? ""));
        var part = Path.Combine(dir, $"{sha256}.{Guid.NewGuid():N}.part");
        try
        {
            string actual;
            await using (var body = await resp.Content.ReadAsStreamAsync())
            await using (var file = File.Create(part))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await body.ReadAsync(buffer)) > 0)
                {
                    hash.AppendData(buffer, 0, n);
                    await file.WriteAsync(buffer.AsMemory(0, n));
                }
                actual = Convert.ToHexStringLower(hash.GetHashAndReset());
            }
            if (actual != sha256) throw new ApiException("A store file didn't match its published SHA-256.");
            File.Move(part, path, overwrite: true);
            return path;
        }
        catch (HttpRequestException e)
        {
            throw new ApiException("The download of a store file broke off.", null, e);
        }
        finally
        {
            File.Delete(part);
        }
    }
}
