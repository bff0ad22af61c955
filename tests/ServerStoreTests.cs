/*
 * Exercises the store side of TaltaTiaApiClient: studio setup, pricing and media, resumable build
 * upload through BuildPackager, free claims and signed install manifests, key pinning, pending
 * paid orders, the hit list and launch codes. Through IAsyncLifetime, xUnit starts a fresh
 * TestServer before each test and afterwards disposes it and deletes the temporary folder, so no
 * test sees another's accounts or files. The helpers build a published game and a game folder
 * whose executable is just larger than one upload slice, which is what makes a partial upload
 * visible.
 */
using System.Net;
using System.Security.Cryptography;
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;

namespace TaltaTia.Tests;

/// <summary>The launcher's store side (studio, builds, installs, library, checkout) through
/// TaltaTiaApiClient against the stand-in server; each test gets a fresh server.</summary>
public sealed class ServerStoreTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so each test has its own server and
    /// folder.
    /// </summary>
    private readonly TestServer _server = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("taltatia-store-").FullName;

    public Task InitializeAsync() => _server.InitializeAsync();

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        // Recursive deletion is needed because tests leave build folders, images and installed
        // games under this folder.
        Directory.Delete(_dir, true);
    }

    private async Task<TaltaTiaApiClient> SignUpAsync(string email, IKeyPinStore? pins = null)
    {
        // The optional pin store lets the pinning test give this client a key that does not match
        // the server's.
        var api = new TaltaTiaApiClient(_server.Http(), pins: pins);
        await api.RegisterAsync(email, "sea-raid-pass");
        await api.LoginAsync(email, "sea-raid-pass");
        return api;
    }

    /// <summary>A studio account with one published game; a paid one is priced first.</summary>
    private async Task<(TaltaTiaApiClient Dev, GameDetailDto Game)> PublishedGameAsync(bool free)
    {
        // Every test uses the same studio address, which works because each test has its own
        // server.
        var dev = await SignUpAsync("studio@example.com");
        await dev.RegisterDeveloperAsync("Wave Studio", null);
        var game = await dev.CreateGameAsync(new CreateGameRequest("sea-raid", "Sea Raid", "Sail and raid.", "", CoverImageUrl: "", free));
        // 1999 minor units is 19.99 EUR; a paid game gets its price before it is published.
        if (!free) await dev.UpdatePriceAsync(game.Id, new UpdatePriceRequest(false, 1999, "EUR"));
        return (dev, await dev.PublishGameAsync(game.Id));
    }

    /// <summary>A game folder: an executable just over one upload slice, and a small data file.</summary>
    private async Task<PackagedBuild> GameFolderAsync()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "build")).FullName;
        // UploadChunkSize + 10 bytes is one full slice plus a 10-byte remainder; the last byte is
        // set to 7 so the file is not all zeros.
        var exe = new byte[BuildRules.UploadChunkSize + 10];
        exe[^1] = 7;
        await File.WriteAllBytesAsync(Path.Combine(folder, "SeaRaid.exe"), exe);
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        await File.WriteAllTextAsync(Path.Combine(folder, "data", "level1.txt"), "waves");
        // The scan result lists each file with its path and Sha256, which the resume test reads.
        return await BuildPackager.ScanAsync(folder);
    }

    [Fact]
    public async Task StudioPricesAndPublishesAGameWithHeaderArt()
    {
        var dev = await SignUpAsync("studio@example.com");
        // No developer record exists before registration.
        Assert.Null(await dev.GetDeveloperAsync());
        await dev.RegisterDeveloperAsync("Wave Studio", null);
        var game = await dev.CreateGameAsync(new CreateGameRequest("sea-raid", "Sea Raid", "Sail and raid.", "", CoverImageUrl: "", IsFree: false));
        // The unpublished game is absent from the public listing.
        Assert.Empty(await dev.GetGamesAsync());

        // A price of 50 minor units is refused with 400 Bad Request, while 1999 puts the game up
        // for sale.
        var bad = await Assert.ThrowsAsync<ApiException>(() => dev.UpdatePriceAsync(game.Id, new UpdatePriceRequest(false, 50, "EUR")));
        Assert.Equal(HttpStatusCode.BadRequest, bad.Status);
        Assert.True((await dev.UpdatePriceAsync(game.Id, new UpdatePriceRequest(false, 1999, "EUR"))).ForSale);
        var png = Path.Combine(_dir, "header.png");
        // The bytes start with the 8-byte PNG signature, followed by eight filler bytes; the
        // server later serves the file as image/png.
        await File.WriteAllBytesAsync(png, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4, 5, 6, 7, 8]);
        var header = await dev.UploadMediaAsync(game.Id, MediaRules.Header, "Raiders at dawn", png);
        var jpg = Path.Combine(_dir, "second.jpg");
        await File.WriteAllBytesAsync(jpg, [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4]);
        // A second header upload, here a JPEG, gets 409 Conflict, so a game holds only one header.
        Assert.Equal(HttpStatusCode.Conflict, (await Assert.ThrowsAsync<ApiException>(() => dev.UploadMediaAsync(game.Id, MediaRules.Header, "", jpg))).Status);
        await dev.PublishGameAsync(game.Id);

        var listed = Assert.Single(await dev.GetGamesAsync("raid"));
        // The published game, found by search term, carries the header's id and hash and the
        // price.
        Assert.Equal((header.Id, header.Sha256, 1999L), (listed.HeaderMediaId, listed.HeaderSha256, listed.PriceMinor));
        using var image = await dev.OpenMediaAsync(game.Id, header.Id, preview: false);
        Assert.Equal("image/png", image.Content.Headers.ContentType?.MediaType);
        Assert.True((await dev.GetMyGamesAsync()).Single().IsPublished);
    }

    [Fact]
    public async Task BuildUploadResumesWithWhatIsMissingThenPublishes()
    {
        var (dev, game) = await PublishedGameAsync(free: true);
        var build = await GameFolderAsync();
        using var cts = new CancellationTokenSource();
        // Cancels the first attempt once progress reports at least one full slice sent, leaving
        // the server holding only the first slice of the executable.
        var first = new Reports(p => { if (p.BytesSent >= BuildRules.UploadChunkSize) cts.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            BuildPackager.UploadAndPublishAsync(dev, game.Id, "1.0", "SeaRaid.exe", build, first, cts.Token));
        // The server holds all of the data file, but its hash check was cut off: the empty request finishes it.
        var data = build.Files.Single(f => f.Path.EndsWith("level1.txt"));
        // Writes the data file's content into the server's blobs folder as a .part file named
        // after its hash, as if the upload had completed but the hash check had not yet run.
        await File.WriteAllTextAsync(Path.Combine(_server.DataDir, "blobs", data.Sha256 + ".part"), "waves");

        var second = new Reports(null);
        var published = await BuildPackager.UploadAndPublishAsync(dev, game.Id, "1.0", "SeaRaid.exe", build, second);
        // The second attempt found the first slice on the server and sent only the rest.
        Assert.Equal([0, BuildRules.UploadChunkSize, BuildRules.UploadChunkSize + 10],
            second.All.Where(p => p.Stage == "Uploading SeaRaid.exe").Select(p => p.BytesSent).Distinct());
        // Exactly one build is live, and it is the one just published.
        Assert.Equal(published.Id, Assert.Single(await dev.GetBuildsAsync(game.Id), b => b.IsLive).Id);
        Assert.Equal("1.0", (await dev.GetMyGamesAsync()).Single().LiveVersion);
    }

    [Fact]
    public async Task PlayerClaimsTheFreeGameAndInstallsItFromTheSignedManifest()
    {
        var (dev, game) = await PublishedGameAsync(free: true);
        var build = await BuildPackager.UploadAndPublishAsync(dev, game.Id, "1.0", "SeaRaid.exe", await GameFolderAsync());
        var player = await SignUpAsync("player@example.com");
        // Before claiming the game, the player cannot fetch its manifest.
        await Assert.ThrowsAsync<ApiException>(() => player.GetInstallManifestAsync(game.Id));

        await player.ClaimGameAsync(game.Id);
        // Claiming the game a second time gets 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await Assert.ThrowsAsync<ApiException>(() => player.ClaimGameAsync(game.Id))).Status);
        Assert.Equal("1.0", Assert.Single(await player.GetLibraryAsync()).CurrentVersion);
        var manifest = await player.GetInstallManifestAsync(game.Id);
        // Installs under a games folder in the temporary folder, with no progress reporter and no
        // cancellation.
        var installed = await new InstallManager(Path.Combine(_dir, "games")).InstallAsync(manifest, player, null, default);

        Assert.Equal(build.Id, installed.BuildId);
        Assert.Equal("waves", await File.ReadAllTextAsync(Path.Combine(installed.Directory, "data", "level1.txt")));
        // Opening the file at offset 4 returns a stream that reports starting at 4, so a download
        // can continue from part of a file.
        using var tail = await player.OpenFileAsync(game.Id, build.Id, manifest.Files[0].Sha256, 4, default);
        Assert.Equal(4, tail.StartOffset);
    }

    [Fact]
    public async Task AManifestSignedByAnotherKeyThanThePinnedOneIsRefused()
    {
        var (dev, game) = await PublishedGameAsync(free: true);
        await BuildPackager.UploadAndPublishAsync(dev, game.Id, "1.0", "SeaRaid.exe", await GameFolderAsync());
        var pins = new MemoryKeyPinStore();
        // The pin for the server's base URL is set to a newly made P-256 key, so the manifest's
        // signature does not match the pinned key.
        using (var other = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            pins.Set(_server.BaseUrl.ToString(), LauncherReleases.PublicKeyOf(other));
        var player = await SignUpAsync("player@example.com", pins);
        await player.ClaimGameAsync(game.Id);

        var refused = await Assert.ThrowsAsync<ApiException>(() => player.GetInstallManifestAsync(game.Id));
        Assert.Contains("signing key has changed", refused.Message);
    }

    [Fact]
    public async Task APaidOrderStaysPendingUntilBillingMarksItPaid()
    {
        var (_, game) = await PublishedGameAsync(free: false);
        var player = await SignUpAsync("player@example.com");
        // A paid game cannot be claimed for free.
        await Assert.ThrowsAsync<ApiException>(() => player.ClaimGameAsync(game.Id));

        var order = await player.StartCheckoutAsync(game.Id);
        // The checkout URL the server returns passes the client's own URL check.
        Assert.True(player.IsSafeCheckoutUrl(order.CheckoutUrl!));
        Assert.Equal(OrderStatus.Pending, (await player.GetOrderAsync(order.Id)).Status);
        Assert.Empty(await player.GetLibraryAsync());

        // MarkPaid marks the order paid on the server; only after that does the library gain a
        // purchased entry.
        _server.MarkPaid(order.Id);
        Assert.Equal(OrderStatus.Paid, (await player.GetOrdersAsync()).Single().Status);
        Assert.Equal(EntitlementSource.Purchased, Assert.Single(await player.GetLibraryAsync()).Source);
        // Buying a game already owned gets 409 Conflict, with a message that names the library.
        var owned = await Assert.ThrowsAsync<ApiException>(() => player.StartCheckoutAsync(game.Id));
        Assert.Equal(HttpStatusCode.Conflict, owned.Status);
        Assert.Contains("library", owned.Message);
    }

    [Fact]
    public async Task HitListLaunchCodeAndLauncherRelease()
    {
        var (dev, game) = await PublishedGameAsync(free: true);
        await dev.AddToHitListAsync(game.Id);
        Assert.Equal(game.Id, Assert.Single(await dev.GetHitListAsync()).Game.Id);
        Assert.Equal(1, (await dev.GetMyGamesAsync()).Single().HitListCount);
        await dev.RemoveFromHitListAsync(game.Id);
        Assert.Empty(await dev.GetHitListAsync());

        var player = await SignUpAsync("player@example.com");
        await dev.SetOnlineSignInAsync(game.Id, true);
        // With online sign-in turned on, a player who does not own the game gets no launch code,
        // while the studio gets one.
        Assert.Null(await player.GetLaunchCodeAsync(game.Id));
        Assert.NotNull(await dev.GetLaunchCodeAsync(game.Id));
        // No launcher release has been published on this server, so the stable win-x64 lookup
        // returns null.
        Assert.Null(await player.GetLatestLauncherReleaseAsync("stable", "win-x64"));
    }

    /// <summary>
    /// Stores every progress report in order and calls onReport for each one, which the resume test
    /// uses to cancel partway through an upload.
    /// </summary>
    private sealed class Reports(Action<UploadProgress>? onReport) : IProgress<UploadProgress>
    {
        public List<UploadProgress> All { get; } = [];
        public void Report(UploadProgress value)
        {
            All.Add(value);
            onReport?.Invoke(value);
        }
    }
}
