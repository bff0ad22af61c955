/*
 * Tests the Store list and a game's store page through MainViewModel, against the server app from
 * ServerAppTest (_server, _h). Publish writes a game's header and screenshot blobs into the
 * server's Store under their SHA-256, optionally tampered so the bytes no longer match the
 * published hash. The tests then cover listing and opening a game with its art, refusing tampered
 * art, a showcase folder listed first, claiming a free game, a paid checkout that is cancelled and
 * then paid through MarkPaid, and the Hit List toggle. Sign-in goes through SignedIn, and opening
 * a game goes through Open.
 */
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using TaltaTia.Contracts;
using TaltaTia.Desktop;
using TaltaTia.Desktop.Services;
using TaltaTia.Desktop.ViewModels;
using TaltaTia.Desktop.Views;
using TaltaTia.Server;

namespace TaltaTia.Tests;

/// <summary>The Store and a game's store page through MainViewModel and StoreViewModel as the app
/// builds them, against the stand-in server holding published games.</summary>
public sealed class StoreTests : ServerAppTest
{
    /// <summary>A published game with header art and two screenshots; <paramref name="tamper"/>
    /// stores other bytes under the header's published hash.</summary>
    private Game Publish(string slug, bool free = true, bool tamper = false)
    {
        var store = _server.Store;
        // The title is the slug in capitals, and a paid game costs 1999 minor units.
        var game = new Game { Slug = slug, Title = slug.ToUpperInvariant(), IsFree = free, PriceMinor = free ? 0 : 1999, CreatedUtc = store.Now, PublishedUtc = store.Now };
        foreach (var (kind, shade) in new[] { ("header", 10), ("screenshot", 90), ("screenshot", 170) })
        {
            // Tampering shifts the shade by one and appends a zero byte to the stored file, so the
            // blob on disk differs from the hash recorded in Media.
            var png = StoreKit.Png((byte)(shade + (tamper ? 1 : 0)));
            var sha = Convert.ToHexStringLower(SHA256.HashData(png));
            File.WriteAllBytes(store.BlobPath(sha), tamper ? [.. png, 0] : png);
            game.Media.Add(new GameMediaDto(Guid.NewGuid(), kind, "", png.Length, sha, "image/png"));
        }
        // Games is changed under Store.Sync, the same lock TestServer.MarkPaid takes.
        lock (store.Sync) store.Games[game.Id] = game;
        return game;
    }

    private static async Task<MainViewModel> SignedIn(MainViewModel main)
    {
        // Registering does not sign in, so a login with the same credentials follows.
        await main.Services.Api.RegisterAsync("player@example.test", "password123");
        await main.Services.Api.LoginAsync("player@example.test", "password123");
        return main;
    }

    private static async Task<GameDetailViewModel> Open(MainViewModel main, string slug)
    {
        await main.OpenCatalogGameAsync(slug);
        // Fails if opening the game left the previous page in place.
        return Assert.IsType<GameDetailViewModel>(main.CurrentPage);
    }

    [Fact]
    public Task The_store_lists_a_game_with_its_art_and_opens_its_page() => AppHarness.Ui(async () =>
    {
        Publish("lantern-road");
        Publish("broken-art", tamper: true);
        var main = _h.Main();
        var window = new MainWindow { DataContext = main };
        window.Show();
        await main.Store.LoadAsync();
        var card = main.Store.Games.Single(c => c.Title == "LANTERN-ROAD");
        // The count includes BROKEN-ART too, since listing a game does not check its art.
        Assert.Equal(("FREE", "2 games"), (card.Badge, main.Store.CountLabel));
        // Card art loads asynchronously, so the test polls until it appears.
        await StoreKit.Until(() => card.HasImage);

        // Open is cast to IAsyncRelayCommand so the test can await the page load.
        await ((IAsyncRelayCommand)card.Open!).ExecuteAsync(null);
        var page = Assert.IsType<GameDetailViewModel>(main.CurrentPage);
        Assert.NotNull(page.HeaderImage);
        Assert.Equal(2, page.Media.Count);
        Assert.All(page.Media, m => Assert.NotNull(m.Thumbnail));
        Assert.Equal("Price", page.Facts[2].Label);
        // Running the dispatcher's queued jobs lets the detail view be created and its media strip
        // realize its items.
        Dispatcher.UIThread.RunJobs();
        var view = Assert.IsType<GameDetailView>(window.FindControl<ContentControl>("PageHost")!.Presenter?.Child);
        // The strip holds the two screenshots, while the header is shown separately.
        Assert.Equal(2, view.FindControl<ItemsControl>("MediaStrip")!.GetRealizedContainers().Count());
        // Signed out, the bar leads to Profile.
        Assert.Equal("Sign in to add: Free", page.Action!.Label);
        await page.Action.RunCommand.ExecuteAsync(null);
        Assert.Same(main.Profile, main.CurrentPage);

        // A file that doesn't match its published hash keeps the page closed.
        main.Go(main.Store);
        // The tampered game fails when its page is opened, so the Store stays current and reports
        // why.
        await ((IAsyncRelayCommand)main.Store.Games.Single(c => c.Title == "BROKEN-ART").Open!).ExecuteAsync(null);
        Assert.Same(main.Store, main.CurrentPage);
        Assert.Equal("Couldn't open BROKEN-ART: A store file didn't match its published SHA-256.", main.Store.Message);
    });

    [Fact]
    public Task A_showcase_folder_is_listed_first_and_featured() => AppHarness.Ui(async () =>
    {
        Publish("lantern-road");
        // A showcase folder is a folder under Showcase holding game.json and the files that it
        // names.
        var root = Path.Combine(_h.DataDir, "Showcase", "tide");
        Directory.CreateDirectory(root);
        File.WriteAllBytes(Path.Combine(root, "header.png"), StoreKit.Png(40));
        File.WriteAllText(Path.Combine(root, "game.json"),
            """{"title":"Tide","tagline":"Sail.","releaseNote":"Coming soon","header":"header.png","media":[{"file":"header.png"}]}""");
        var s = _h.Services();
        // The harness services are copied except Showcase, which is loaded from the parent
        // Showcase folder.
        var main = _h.Main(new AppServices
        {
            Settings = s.Settings, Api = s.Api, BrowserEngine = s.BrowserEngine, BrowserStorage = s.BrowserStorage,
            Installs = s.Installs, StorePages = s.StorePages, Showcase = ShowcaseCatalog.Load(Path.GetDirectoryName(root)!),
        });
        await main.Store.LoadAsync();
        // The showcase game comes before the published one.
        Assert.Equal(["Tide", "LANTERN-ROAD"], main.Store.Games.Select(c => c.Title));
        // The badge is the release note in capitals.
        Assert.Equal(("COMING SOON", true), (main.Store.Games[0].Badge, main.Store.Games[0].HasImage));

        main.Store.OpenFeaturedCommand.Execute(null);
        var page = Assert.IsType<GameDetailViewModel>(main.CurrentPage);
        // A showcase page has no action bar and still gets thumbnails for its media.
        Assert.Equal(("Tide", true, true), (page.Title, page.HasNoAction, page.Media[0].Thumbnail is not null));
    });

    [Fact]
    public Task Claim_a_free_game_and_open_its_community() => AppHarness.Ui(async () =>
    {
        var game = Publish("lantern-road");
        var main = await SignedIn(_h.Main());
        var page = await Open(main, "lantern-road");
        // Signed in, a free game offers to be added to the library.
        Assert.Equal("Add to library: Free", page.Action!.Label);
        await page.Action.RunCommand.ExecuteAsync(null);
        Assert.Equal("In your library", page.Action.Label);
        // Once the game is owned, the Hit List toggle is hidden.
        Assert.False(page.HitList!.IsVisible);
        Assert.Contains(await main.Services.Api.GetLibraryAsync(), e => e.GameId == game.Id);

        await page.CommunityCommand.ExecuteAsync(null);
        Assert.Same(main.Community, main.CurrentPage);
    });

    [Fact]
    public Task A_cancelled_order_offers_Buy_again_and_a_paid_one_ends_in_the_library() => AppHarness.Ui(async () =>
    {
        Publish("deep-keep", free: false);
        var main = await SignedIn(_h.Main());
        var opened = new List<Uri>();
        // URLs are recorded instead of opening a real browser.
        main.Services.OpenInSystemBrowser = u => { opened.Add(u); return true; };
        var page = await Open(main, "deep-keep");
        var bar = page.Action!;
        Assert.StartsWith("Buy: ", bar.Label);

        // The first run creates an order and opens its checkout URL, and the bar then offers to
        // reopen it.
        await bar.RunCommand.ExecuteAsync(null);
        Assert.Equal("Reopen checkout", bar.Label);
        var order = _server.Store.Orders.Values.Single();
        Assert.Equal(order.CheckoutUrl, opened.Single().ToString());
        // The cancel is posted straight to the server, and the bar notices it on its own, so the
        // test polls for the label to change.
        using (var http = _server.Http()) (await http.PostAsync($"checkout/{order.Id}/cancel", null)).EnsureSuccessStatusCode();
        await StoreKit.Until(() => bar.Label.StartsWith("Buy: "));
        Assert.Equal("Checkout cancelled. Nothing was charged.", bar.Note);

        await bar.RunCommand.ExecuteAsync(null);
        // The second run creates a new pending order, and MarkPaid grants the game, which moves
        // the bar to "In your library".
        _server.MarkPaid(_server.Store.Orders.Values.Single(o => o.Status == OrderStatus.Pending).Id);
        await StoreKit.Until(() => bar.Label == "In your library");
        Assert.False(page.HitList!.IsVisible);
    });

    [Fact]
    public Task The_Hit_List_toggle_adds_and_removes_the_game() => AppHarness.Ui(async () =>
    {
        var game = Publish("deep-keep", free: false);
        var main = await SignedIn(_h.Main());
        var toggle = (await Open(main, "deep-keep")).HitList!;
        // The toggle starts off, and each run of the command flips both IsOn and the server's Hit
        // List.
        Assert.Equal((false, "Add to Hit List"), (toggle.IsOn, toggle.Label));
        await toggle.ToggleCommand.ExecuteAsync(null);
        Assert.True(toggle.IsOn);
        Assert.Contains(await main.Services.Api.GetHitListAsync(), h => h.Game.Id == game.Id);
        await toggle.ToggleCommand.ExecuteAsync(null);
        Assert.False(toggle.IsOn);
        Assert.Empty(await main.Services.Api.GetHitListAsync());
    });
}
