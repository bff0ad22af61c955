/*
 * Tests Developer Studio through the DeveloperStudioViewModel that MainViewModel exposes, against
 * the server app from ServerAppTest. StudioWithGameAsync signs in a developer, registers a studio,
 * creates the draft game lantern-road and waits for its page to load; most tests start from that
 * state. The tests cover the draft's status and library entry, another account seeing only its own
 * studio, saving the store page with a refused and then an accepted price, uploading and
 * reordering media and previewing the page, and uploading builds from folders written by Folder,
 * publishing, and making an older build live again. StoreKit holds polling, PNG and hash helpers
 * shared with StoreTests.
 */
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Tests;

/// <summary>Developer Studio through DeveloperStudioViewModel (and BuildPackager under it) as
/// MainViewModel builds it, against the stand-in server.</summary>
public sealed class StudioTests : ServerAppTest
{
    /// <summary>A developer signed in, studio registered, a draft game created and its page loaded.</summary>
    private async Task<(MainViewModel Main, DeveloperStudioViewModel Studio)> StudioWithGameAsync()
    {
        // A new main view model is built for each call, so every test starts with its own
        // signed-out studio.
        var main = _h.Main();
        await main.Services.Api.RegisterAsync("dev@example.test", "password123");
        await main.Services.Api.LoginAsync("dev@example.test", "password123");
        var s = main.Studio;
        await s.ActivateAsync();
        // Before a studio is registered, the view asks for one.
        Assert.True(s.NeedsStudio);
        s.StudioName = "Owl Works";
        await s.RegisterStudioAsync();
        Assert.Equal(("Owl Works", true), (s.StudioTitle, s.ShowNewGame));
        (s.NewSlug, s.NewTitle, s.NewPitch) = ("lantern-road", "Lantern Road", "A walk.");
        await s.CreateGameAsync();
        // The new game's page loads asynchronously, so the test polls until PageLoaded is set.
        await StoreKit.Until(() => s.PageLoaded);
        return (main, s);
    }

    private string Folder(params (string Path, string Text)[] files)
    {
        // The "N" format gives 32 hex digits without hyphens, so each call writes into a new
        // folder.
        var dir = Path.Combine(_h.DataDir, "build-" + Guid.NewGuid().ToString("N"));
        foreach (var (path, text) in files)
        {
            // Parent folders are created first so that nested paths such as data/a.pak can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllText(Path.Combine(dir, path), text);
        }
        return dir;
    }

    [Fact]
    public Task Register_a_studio_and_create_a_game() => AppHarness.Ui(async () =>
    {
        var (main, s) = await StudioWithGameAsync();
        var game = Assert.Single(s.Games);
        Assert.Same(game, s.SelectedGame);
        Assert.StartsWith("Draft · Free · no build yet", game.Status);
        // Publishing is offered even before any build exists.
        Assert.True(s.CanPublishGame);
        // The studio's own copy is in its library.
        Assert.Contains(await main.Services.Api.GetLibraryAsync(), e => e.GameId == game.Dto.Id);
    });

    [Fact]
    public Task Another_account_signing_in_sees_its_own_studio() => AppHarness.Ui(async () =>
    {
        var (main, s) = await StudioWithGameAsync();
        var api = main.Services.Api;
        // The same view model is reused after switching accounts. ActivateAsync must reload it, or
        // the first studio and its game would remain.
        api.SignOut();
        await api.RegisterAsync("ann@example.test", "password123");
        await api.LoginAsync("ann@example.test", "password123");
        await api.RegisterDeveloperAsync("Ann Games", null);

        await s.ActivateAsync();

        Assert.Equal(("Ann Games", false), (s.StudioTitle, s.NeedsStudio));
        Assert.Empty(s.Games);
    });

    [Fact]
    public Task Save_the_store_page_and_its_price_a_bad_price_refused() => AppHarness.Ui(async () =>
    {
        var (_, s) = await StudioWithGameAsync();
        var game = _server.Store.Games.Values.Single();
        (s.PageIsFree, s.PagePrice, s.PageGenres) = (false, "0.50", "Puzzle, Calm");
        await s.SavePageAsync();
        Assert.StartsWith("Enter a price from", s.PageMessage);
        // The refused save also left the genres unsaved, so nothing from that page was stored.
        Assert.Empty(game.Genres);

        s.PagePrice = "19.99";
        await s.SavePageAsync();
        Assert.StartsWith("Store page saved. Price:", s.PageMessage);
        // 19.99 is stored as 1999 minor units and marks the game as paid. The genres are split at
        // the comma and trimmed.
        Assert.Equal((1999L, false), (game.PriceMinor, game.IsFree));
        Assert.Equal(["Puzzle", "Calm"], game.Genres);
        Assert.Equal("19.99", s.PagePrice);
    });

    [Fact]
    public Task Upload_media_with_thumbnails_reorder_and_preview_it() => AppHarness.Ui(async () =>
    {
        var (main, s) = await StudioWithGameAsync();
        // The three PNGs get shades 0, 60 and 120, so each has a different hash.
        var files = new[] { "header", "one", "two" }.Select((n, i) =>
        {
            var path = Path.Combine(_h.DataDir, n + ".png");
            File.WriteAllBytes(path, StoreKit.Png((byte)(60 * i)));
            return path;
        }).ToList();
        // The header is uploaded first, then both screenshots in one call, which keeps their
        // order.
        await s.UploadMediaAsync("header", files[..1]);
        await s.UploadMediaAsync("screenshot", files[1..]);
        Assert.Equal(["header", "screenshot", "screenshot"], s.Media.Select(m => m.Dto.Kind));
        await StoreKit.Until(() => s.Media.All(m => m.HasThumbnail));

        // Moving index 1 down swaps it with index 2, so the second screenshot is now at index 1,
        // both in the view and on the server.
        await s.Media[1].MoveDownCommand.ExecuteAsync(null);
        var two = StoreKit.Sha(files[2]);
        Assert.Equal(two, s.Media[1].Dto.Sha256);
        Assert.Equal(two, _server.Store.Games.Values.Single().Media[1].Sha256);

        // Preview: the draft's page from MainViewModel with its info bar; Back returns to the Studio.
        await s.PreviewPageCommand.ExecuteAsync(null);
        var page = Assert.IsType<GameDetailViewModel>(main.CurrentPage);
        // A preview page shows a disabled info bar instead of an action.
        Assert.Equal(("Preview: not published yet", false), (page.Action!.Label, page.Action.IsEnabled));
        Assert.NotNull(page.HeaderImage);
        Assert.Equal(2, page.Media.Count);
        // Back from the preview returns to the Studio page that opened it.
        page.BackCommand.Execute(null);
        Assert.Same(s, main.CurrentPage);
    });

    [Fact]
    public Task Upload_builds_from_a_folder_publish_and_make_an_older_one_live() => AppHarness.Ui(async () =>
    {
        var (_, s) = await StudioWithGameAsync();
        var game = _server.Store.Games.Values.Single();
        async Task Upload(string version, string data)
        {
            // Both folders hold two executables, and Game.exe is the one selected. The two .pak
            // files have identical content, yet the upload still reports four files.
            await s.ScanAsync(Folder(("Game.exe", "MZ"), ("CrashReporter.exe", "MZ-"), ("data/a.pak", data), ("data/b.pak", data)));
            Assert.Equal(("Game.exe", 2), (s.SelectedExecutable, s.Executables.Count));
            s.BuildVersion = version;
            await s.UploadAsync();
            Assert.StartsWith($"Version {version} of Lantern Road is live: 4 files", s.Message);
        }

        await Upload("1.0.0", "level one");
        // Publishing after the first build turns the game live and stops offering publish.
        await s.PublishGameAsync();
        Assert.Equal((true, false), (game.IsPublished, s.CanPublishGame));
        await Upload("1.1.0", "level two");
        // Builds are listed newest first.
        Assert.Equal(["1.1.0", "1.0.0"], s.Builds.Select(b => b.Dto.Version));

        var older = s.Builds[1];
        // Making a build live is two steps: asking, then confirming.
        older.AskMakeLiveCommand.Execute(null);
        await older.ConfirmMakeLiveCommand.ExecuteAsync(null);
        Assert.StartsWith("Version 1.0.0 is live. Players who have a newer version are moved back", s.BuildsMessage);
        Assert.Equal(older.Dto.Id, game.LiveBuildId);
        // The row is found again by version, so the check holds even if the list was reloaded
        // after the change.
        Assert.True(s.Builds.Single(b => b.Dto.Version == "1.0.0").IsLive);
    });
}

internal static class StoreKit
{
    /// <summary>Waits (on the UI thread, letting it run) until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        // The condition is tested before the first delay, so a condition that already holds
        // returns at once. Otherwise it is retried every 20 ms. Each awaited delay lets the UI
        // thread run its queued work, until the deadline passes and TimeoutException is thrown.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(20))
            if (DateTime.UtcNow > end) throw new TimeoutException("The condition didn't come true.");
    }

    /// <summary>A small PNG of one shade (call on the UI thread).</summary>
    public static byte[] Png(byte shade)
    {
        // 64 by 36 pixels in BGRA take 4 bytes each, 9216 bytes in all.
        using var bitmap = new WriteableBitmap(new PixelSize(64, 36), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using (var buffer = bitmap.Lock())
            System.Runtime.InteropServices.Marshal.Copy(Enumerable.Repeat(shade, 64 * 36 * 4).ToArray(), 0, buffer.Address, 64 * 36 * 4);
        using var stream = new MemoryStream();
        // Saving writes the bitmap as PNG bytes into the stream.
        bitmap.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Returns lowercase hex, the same form Publish stores and the server reports.
    /// </summary>
    public static string Sha(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
}
