/*
 * STAND-IN server (see Program.cs). The developer studio: studios, their games, store pages,
 * prices, online sign-in and media; and the public catalogue, which shows published games only.
 * Media bytes go to the content store (BuildEndpoints.cs) under their SHA-256.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;
using TaltaTia.Contracts;

namespace TaltaTia.Server;

public sealed class Game
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid OwnerId { get; init; }
    public required string Slug { get; init; }
    public required string Title { get; set; }
    public string ShortDescription { get; set; } = "";
    public string Description { get; set; } = "";
    public string CoverImageUrl { get; set; } = "";
    public string ReleaseNote { get; set; } = "";
    public List<string> Genres { get; set; } = [];
    public List<string> Features { get; set; } = [];
    public string MinimumRequirements { get; set; } = "";
    public string RecommendedRequirements { get; set; } = "";
    public bool IsFree { get; set; }
    public long PriceMinor { get; set; }
    public string Currency { get; set; } = "USD";
    public bool ForSale => !IsFree && PriceMinor > 0;
    public DateTime CreatedUtc { get; init; }
    public DateTime? PublishedUtc { get; set; }
    public bool IsPublished => PublishedUtc is not null;
    public bool OnlineSignIn { get; set; }
    public Guid? LiveBuildId { get; set; }
    /// <summary>In store order.</summary>
    public List<GameMediaDto> Media { get; } = [];
    public GameMediaDto? Header => Media.FirstOrDefault(m => m.Kind == MediaRules.Header);
}

public sealed partial class Store
{
    /// <summary>Studios by their owner's account id.</summary>
    public Dictionary<Guid, DeveloperDto> Studios { get; } = [];
    public Dictionary<Guid, Game> Games { get; } = [];

    /// <summary>A game of the caller's studio; 404 for anyone else's.</summary>
    public Game OwnGame(Account me, Guid gameId)
        => Games.TryGetValue(gameId, out var g) && g.OwnerId == me.Id ? g : throw new ApiError(404, "That game isn't in your studio.");

    public Game PublishedGame(Guid gameId)
        => Games.TryGetValue(gameId, out var g) && g.IsPublished ? g : throw new ApiError(404, "That game isn't in the store.");

    public string StudioName(Game g) => Studios.TryGetValue(g.OwnerId, out var s) ? s.StudioName : "";

    public GameDetailDto Detail(Game g) => new(g.Id, g.Slug, g.Title, g.ShortDescription, g.Description, StudioName(g),
        g.CoverImageUrl, g.IsPublished, g.CreatedUtc, g.PublishedUtc, g.IsFree, g.ReleaseNote, [.. g.Genres], [.. g.Features],
        g.MinimumRequirements, g.RecommendedRequirements, [.. g.Media], g.LiveBuildId is not null, g.PriceMinor, g.Currency, g.ForSale);

    public GameSummaryDto Summary(Game g) => new(g.Id, g.Slug, g.Title, g.ShortDescription, StudioName(g), g.CoverImageUrl,
        g.IsFree, g.Header?.Id, g.Header?.Sha256, g.PriceMinor, g.Currency);
}

public static partial class StudioEndpoints
{
    /// <summary>The launcher installs a game into a folder named by its slug and accepts only this form.</summary>
    [GeneratedRegex("^[a-z0-9]+(?:-[a-z0-9]+)*$")]
    private static partial Regex SlugRegex();

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        store.DeleteBlockers.Add(a => store.Games.Values.Any(g => g.OwnerId == a.Id && g.IsPublished)
            ? "Your studio has games in the store, and players who own them rely on this account. Contact support to hand them over first."
            : null);
        store.Deleted.Add(a =>
        {
            store.Studios.Remove(a.Id);
            foreach (var g in store.Games.Values.Where(g => g.OwnerId == a.Id).ToList()) store.Games.Remove(g.Id);
        });

        // ----- Studios
        app.MapGet("/api/developers/me", (HttpContext http) =>
        {
            lock (store.Sync) return store.Studios.GetValueOrDefault(store.Me(http).Id) ?? throw new ApiError(404, "You haven't registered a studio.");
        });

        app.MapPost("/api/developers/register", (RegisterDeveloperRequest req, HttpContext http) =>
        {
            var name = (req.StudioName ?? "").Trim();
            if (name.Length is 0 or > 100) throw ApiError.Invalid("StudioName", "Enter a studio name of up to 100 characters.");
            lock (store.Sync)
            {
                var me = store.Me(http);
                if (store.Studios.ContainsKey(me.Id)) throw new ApiError(409, "You already have a studio.");
                var studio = new DeveloperDto(me.Id, name, (req.Website ?? "").Trim(), store.Now);
                store.Studios[me.Id] = studio;
                me.Roles.Add(Roles.Developer);
                return studio;
            }
        });

        app.MapGet("/api/developer/games", (HttpContext http) =>
        {
            lock (store.Sync)
            {
                var me = store.Me(http);
                return store.Games.Values.Where(g => g.OwnerId == me.Id).OrderBy(g => g.CreatedUtc)
                    .Select(g => new DeveloperGameDto(g.Id, g.Slug, g.Title, g.ShortDescription, g.IsPublished, g.IsFree,
                        g.LiveBuildId is { } b ? store.Builds[b].Version : null, g.CreatedUtc, g.PriceMinor, g.Currency,
                        store.HitLists.Values.Count(l => l.ContainsKey(g.Id)), g.OnlineSignIn))
                    .ToList();
            }
        });

        // ----- Games
        app.MapPost("/api/catalog/games", (CreateGameRequest req, HttpContext http) =>
        {
            var slug = (req.Slug ?? "").Trim();
            var title = (req.Title ?? "").Trim();
            if (!SlugRegex().IsMatch(slug) || slug.Length > 64)
                throw ApiError.Invalid("Slug", "The slug must be up to 64 lowercase letters, digits and single dashes, like my-game.");
            if (title.Length == 0) throw ApiError.Invalid("Title", "Enter a title.");
            lock (store.Sync)
            {
                var me = store.Me(http);
                if (!me.Roles.Contains(Roles.Developer)) throw new ApiError(403, "Register your studio first.");
                if (store.Games.Values.Any(g => g.Slug == slug)) throw new ApiError(409, "That slug is taken. Choose another.");
                var game = new Game
                {
                    OwnerId = me.Id, Slug = slug, Title = title, ShortDescription = (req.ShortDescription ?? "").Trim(),
                    Description = req.Description ?? "", CoverImageUrl = req.CoverImageUrl ?? "", IsFree = req.IsFree, CreatedUtc = store.Now,
                };
                store.Games[game.Id] = game;
                store.Grant(me.Id, game.Id, EntitlementSource.Grant);
                return store.Detail(game);
            }
        });

        app.MapPost("/api/catalog/games/{gameId:guid}/publish", (Guid gameId, HttpContext http) =>
        {
            lock (store.Sync)
            {
                var g = store.OwnGame(store.Me(http), gameId);
                g.PublishedUtc ??= store.Now;
                return store.Detail(g);
            }
        });

        app.MapGet("/api/developer/games/{gameId:guid}", (Guid gameId, HttpContext http) =>
        {
            lock (store.Sync) return store.Detail(store.OwnGame(store.Me(http), gameId));
        });

        app.MapPut("/api/developer/games/{gameId:guid}/page", (Guid gameId, UpdateStorePageRequest req, HttpContext http) =>
        {
            var title = (req.Title ?? "").Trim();
            var genres = req.Genres ?? [];
            var features = req.Features ?? [];
            if (title.Length == 0) throw ApiError.Invalid("Title", "Enter a title.");
            if (genres.Count > MediaRules.MaxGenres || genres.Any(x => x.Length > MediaRules.MaxGenreLength))
                throw ApiError.Invalid("Genres", $"Up to {MediaRules.MaxGenres} genres of up to {MediaRules.MaxGenreLength} characters each.");
            if (features.Count > MediaRules.MaxFeatures || features.Any(x => x.Length > MediaRules.MaxFeatureLength))
                throw ApiError.Invalid("Features", $"Up to {MediaRules.MaxFeatures} features of up to {MediaRules.MaxFeatureLength} characters each.");
            if ((req.ReleaseNote ?? "").Length > MediaRules.MaxReleaseNote)
                throw ApiError.Invalid("ReleaseNote", $"The release note can be at most {MediaRules.MaxReleaseNote} characters.");
            if ((req.MinimumRequirements ?? "").Length > MediaRules.MaxRequirements || (req.RecommendedRequirements ?? "").Length > MediaRules.MaxRequirements)
                throw ApiError.Invalid("Requirements", $"Each list of requirements can be at most {MediaRules.MaxRequirements} characters.");
            lock (store.Sync)
            {
                var g = store.OwnGame(store.Me(http), gameId);
                g.Title = title;
                g.ShortDescription = req.ShortDescription ?? "";
                g.Description = req.Description ?? "";
                g.ReleaseNote = req.ReleaseNote ?? "";
                g.Genres = genres;
                g.Features = features;
                g.MinimumRequirements = req.MinimumRequirements ?? "";
                g.RecommendedRequirements = req.RecommendedRequirements ?? "";
                return store.Detail(g);
            }
        });

        app.MapPut("/api/developer/games/{gameId:guid}/price", (Guid gameId, UpdatePriceRequest req, HttpContext http) =>
        {
            if (!req.IsFree && req.PriceMinor is < PriceRules.MinPriceMinor or > PriceRules.MaxPriceMinor)
                throw ApiError.Invalid("PriceMinor", $"The price must be between {PriceRules.MinPriceMinor / 100m:0.00} and {PriceRules.MaxPriceMinor / 100m:0.00}.");
            if (!req.IsFree && !PriceRules.IsCurrency(req.Currency))
                throw ApiError.Invalid("Currency", "The currency must be one of " + string.Join(", ", PriceRules.Currencies) + ".");
            lock (store.Sync)
            {
                var g = store.OwnGame(store.Me(http), gameId);
                g.IsFree = req.IsFree;
                g.PriceMinor = req.IsFree ? 0 : req.PriceMinor;
                if (!req.IsFree) g.Currency = req.Currency;
                return store.Detail(g);
            }
        });

        app.MapPut("/api/developer/games/{gameId:guid}/online", (Guid gameId, SetOnlineRequest req, HttpContext http) =>
        {
            lock (store.Sync) store.OwnGame(store.Me(http), gameId).OnlineSignIn = req.SignIn;
            return Results.NoContent();
        });

        // ----- Media
        app.MapPut("/api/developer/games/{gameId:guid}/media/{sha}", async (Guid gameId, string sha, string? kind, string? caption, HttpContext http) =>
        {
            kind ??= "";
            caption = (caption ?? "").Trim();
            if (!BuildRules.IsSha256(sha)) throw ApiError.Invalid("Sha256", "The route must carry the file's SHA-256 in lowercase hex.");
            if (!MediaRules.IsKind(kind)) throw ApiError.Invalid("Kind", "The kind must be header, screenshot or video.");
            if (caption.Length > MediaRules.MaxCaption) throw ApiError.Invalid("Caption", $"A caption can be at most {MediaRules.MaxCaption} characters.");
            lock (store.Sync)
            {
                var g = store.OwnGame(store.Me(http), gameId);
                if (g.Media.FirstOrDefault(m => m.Sha256 == sha && m.Kind == kind) is { } same) return same;
                CheckRoom(g, kind);
            }
            var limit = MediaRules.MaxSizeFor(kind);
            var tooLarge = MediaRules.KindIsVideo(kind) ? "Videos can be at most 1 GB." : "Images can be at most 15 MB.";
            if (http.Request.ContentLength > limit) throw new ApiError(413, tooLarge);
            http.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = limit;

            // Written to a temporary file while hashed; only a file that checks out enters the store.
            var temp = store.TempPath();
            var head = new byte[MediaRules.SniffLength];
            var headLength = 0;
            long size = 0;
            string actual;
            try
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var file = File.Create(temp))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await http.Request.Body.ReadAsync(buffer, http.RequestAborted)) > 0)
                    {
                        if ((size += read) > limit) throw new ApiError(413, tooLarge);
                        var take = Math.Min(read, head.Length - headLength);
                        buffer.AsSpan(0, take).CopyTo(head.AsSpan(headLength));
                        headLength += take;
                        hash.AppendData(buffer, 0, read);
                        await file.WriteAsync(buffer.AsMemory(0, read), http.RequestAborted);
                    }
                }
                actual = Convert.ToHexStringLower(hash.GetHashAndReset());
                var type = MediaRules.Sniff(head.AsSpan(0, headLength));
                if (type is null || type.IsVideo != MediaRules.KindIsVideo(kind))
                    throw ApiError.Invalid("File", MediaRules.KindIsVideo(kind) ? "Choose an MP4 or WebM video." : "Choose a PNG, JPEG or WebP image.");
                if (actual != sha) throw ApiError.Invalid("Sha256", "The uploaded file doesn't match its SHA-256.");
                lock (store.Sync)
                {
                    var g = store.OwnGame(store.Me(http), gameId);
                    CheckRoom(g, kind);
                    store.KeepBlob(temp, sha);
                    var media = new GameMediaDto(Guid.NewGuid(), kind, caption, size, sha, type.ContentType);
                    g.Media.Add(media);
                    return media;
                }
            }
            finally
            {
                File.Delete(temp);
            }
        });

        app.MapDelete("/api/developer/games/{gameId:guid}/media/{mediaId:guid}", (Guid gameId, Guid mediaId, HttpContext http) =>
        {
            lock (store.Sync)
            {
                var g = store.OwnGame(store.Me(http), gameId);
                if (g.Media.RemoveAll(m => m.Id == mediaId) == 0) throw new ApiError(404, "That image or video isn't on this page.");
                return Results.NoContent();
            }
        });

        app.MapPost("/api/developer/games/{gameId:guid}/media/order", (Guid gameId, ReorderMediaRequest req, HttpContext http) =>
        {
            lock (store.Sync)
            {
                var g = store.OwnGame(store.Me(http), gameId);
                var ids = req.MediaIds ?? [];
                if (ids.Count != g.Media.Count || ids.Distinct().Count() != ids.Count || ids.Any(id => g.Media.All(m => m.Id != id)))
                    throw ApiError.Invalid("MediaIds", "Send every image and video of the page once, in the new order.");
                var reordered = ids.Select(id => g.Media.First(m => m.Id == id)).ToList();
                g.Media.Clear();
                g.Media.AddRange(reordered);
                return g.Media.ToList();
            }
        });

        app.MapGet("/api/developer/games/{gameId:guid}/media/{mediaId:guid}", (Guid gameId, Guid mediaId, HttpContext http) =>
        {
            lock (store.Sync) return MediaFile(store, store.OwnGame(store.Me(http), gameId), mediaId);
        });

        // ----- Public catalogue
        app.MapGet("/api/catalog/games", (string? search) =>
        {
            lock (store.Sync)
                return store.Games.Values
                    .Where(g => g.IsPublished && (string.IsNullOrWhiteSpace(search) || g.Title.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(g => g.Title, StringComparer.OrdinalIgnoreCase)
                    .Select(store.Summary).ToList();
        });

        app.MapGet("/api/catalog/games/{slug}", (string slug) =>
        {
            lock (store.Sync)
                return store.Detail(store.Games.Values.FirstOrDefault(g => g.IsPublished && g.Slug == slug)
                    ?? throw new ApiError(404, "That game isn't in the store."));
        });

        app.MapGet("/api/catalog/games/{gameId:guid}/media/{mediaId:guid}", (Guid gameId, Guid mediaId) =>
        {
            lock (store.Sync) return MediaFile(store, store.PublishedGame(gameId), mediaId);
        });
    }

    /// <summary>One header; the screenshot and video counts of MediaRules.</summary>
    private static void CheckRoom(Game g, string kind)
    {
        var count = g.Media.Count(m => m.Kind == kind);
        if (kind == MediaRules.Header && count >= 1) throw new ApiError(409, "The page already has header art. Remove it first.");
        if (kind == MediaRules.Screenshot && count >= MediaRules.MaxScreenshots) throw new ApiError(409, $"A page can have at most {MediaRules.MaxScreenshots} screenshots.");
        if (kind == MediaRules.Video && count >= MediaRules.MaxVideos) throw new ApiError(409, $"A page can have at most {MediaRules.MaxVideos} videos.");
    }

    private static IResult MediaFile(Store store, Game g, Guid mediaId)
    {
        var m = g.Media.FirstOrDefault(m => m.Id == mediaId) ?? throw new ApiError(404, "That image or video isn't on this page.");
        return Results.File(store.BlobPath(m.Sha256), m.ContentType, enableRangeProcessing: true);
    }
}
