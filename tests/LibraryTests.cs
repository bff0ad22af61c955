/*
 * Exercises the Library, Downloads, Hit List and Integrations pages through MainViewModel as the
 * app joins them, against a local test server whose store the tests edit directly. InitializeAsync
 * runs for every test, giving each one a fresh server and a signed-in player who owns one free
 * game with a three-file live build; each test body runs on the UI thread through Ui. Release
 * publishes a build by storing file bytes under their SHA-256 and making that build live. Tests
 * delete those blobs to prove that a file came from local data rather than the server.
 * ExternalLibraryParserTests then feeds the external launcher parsers manifest files written into
 * a temporary folder.
 */
using System.Security.Cryptography;
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;
using TaltaTia.Desktop.ViewModels;
using TaltaTia.Server;

namespace TaltaTia.Tests;

/// <summary>Library, downloads, installs, Hit List and Integrations, through the view models as the
/// app joins them, against the stand-in server.</summary>
public sealed class LibraryTests : IAsyncLifetime
{
    /// <summary>
    /// Set up in InitializeAsync before every test; _main is rebuilt inside each Ui call.
    /// </summary>
    private TestServer _server = null!;
    private AppHarness _app = null!;
    private AppServices _services = null!;
    private MainViewModel _main = null!;
    private Game _game = null!;

    // The executable is a script named as the manifest rules want; it writes its arguments beside it.
    private static readonly byte[] Exe = "#!/bin/sh\necho \"$@\" > args.txt\n"u8.ToArray();
    /// <summary>
    /// About 24 MB of random bytes keeps the big file downloading long enough for the cancel test
    /// to catch it mid-stream, and random content gives different hashes on every run.
    /// </summary>
    private static readonly byte[] Big = RandomNumberGenerator.GetBytes(24_000_000);
    private static readonly byte[] Small = RandomNumberGenerator.GetBytes(1000);

    public async Task InitializeAsync()
    {
        _server = await TestServer.StartAsync();
        _app = new AppHarness(_server.BaseUrl);
        // The game goes into the store before the build that names it. The player then registers,
        // signs in and claims it, which gives the Library exactly one row for it, as Row expects.
        _game = new Game { Slug = "sea-raid", Title = "Sea Raid", IsFree = true, OnlineSignIn = true, CreatedUtc = DateTime.UtcNow, PublishedUtc = DateTime.UtcNow };
        lock (_server.Store.Sync) _server.Store.Games[_game.Id] = _game;
        Release("1.0", ("game.exe", Exe), ("data/big.bin", Big), ("data/small.bin", Small));
        _services = _app.Services();
        await _services.Api.RegisterAsync("player@example.test", "password123");
        await _services.Api.LoginAsync("player@example.test", "password123");
        await _services.Api.ClaimGameAsync(_game.Id);
    }

    public async Task DisposeAsync()
    {
        // The harness is disposed before the server stops.
        _app.Dispose();
        await _server.DisposeAsync();
    }

    /// <summary>Runs a test on the app's UI thread with the shell built as App builds it and the Library loaded.</summary>
    private Task Ui(Func<Task> test, AppServices? services = null) => AppHarness.Ui(async () =>
    {
        // The shell is built per test so that another AppServices, as in the integrations test,
        // can replace the default one.
        _main = _app.Main(services ?? _services);
        await _main.Library.LoadAsync();
        await test();
        await _main.DisposeAsync();
    });

    private static async Task Until(Func<bool> condition)
    {
        // Polls every 10 ms up to 3000 times, about 30 seconds, then asserts once more.
        for (var i = 0; i < 3000 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    /// <summary>Publishes a live build of these files, their bytes in the server's content store.</summary>
    private List<BuildFileDto> Release(string version, params (string Path, byte[] Bytes)[] files)
    {
        var store = _server.Store;
        lock (store.Sync)
        {
            // Hashes are the lowercase hex form that build validation accepts, and each file's
            // bytes go to BlobPath under that hash; Zip pairs each DTO with its bytes in the same
            // order.
            var list = files.Select(f => new BuildFileDto(f.Path, f.Bytes.Length, Convert.ToHexStringLower(SHA256.HashData(f.Bytes)))).ToList();
            foreach (var (f, bytes) in list.Zip(files.Select(f => f.Bytes))) File.WriteAllBytes(store.BlobPath(f.Sha256), bytes);
            // Every build names game.exe as its executable, and setting LiveBuildId makes this the
            // build that installs and updates target; the whole edit runs under Sync, like the
            // other store edits here.
            var build = new Build { GameId = _game.Id, Version = version, Executable = "game.exe", Files = list, CreatedUtc = store.Now, PublishedUtc = store.Now };
            store.Builds[build.Id] = build;
            _game.LiveBuildId = build.Id;
            return list;
        }
    }

    private LibraryViewModel Library => _main.Library;
    /// <summary>
    /// Throws unless exactly one library row has the game's id.
    /// </summary>
    private LibraryGameViewModel Row => Library.Games.Single(g => g.GameId == _game.Id);
    /// <summary>
    /// Installs go to a folder named after the slug under the installs root, and an empty path
    /// gives that folder itself.
    /// </summary>
    private string Installed(string path) => Path.Combine(_services.Installs.Root, "sea-raid", path);

    /// <summary>
    /// Row.Job is read right after the start action, so the action must create the job
    /// synchronously; the job is then awaited and returned so its state can be checked.
    /// </summary>
    private async Task<DownloadJob> RunAsync(Action start)
    {
        start();
        var job = Row.Job!;
        await job.Completion;
        return job;
    }

    [Fact]
    public Task Install_downloads_checks_and_records_the_build() => Ui(async () =>
    {
        // Before the install the button reads Install. After the job it reads Play, the Downloads
        // page holds the very same job, and the installs record has the live build's version.
        Assert.Equal("Install", Row.PrimaryText);
        var job = await RunAsync(() => Row.PrimaryCommand.Execute(null));

        Assert.Equal(DownloadState.Done, job.State);
        Assert.Same(job, _main.Downloads.Jobs.Single());
        Assert.Equal(Big, File.ReadAllBytes(Installed("data/big.bin")));
        Assert.Equal("Play", Row.PrimaryText);
        Assert.Equal("1.0", _services.Installs.Get(_game.Id)!.Version);
    });

    [Fact]
    public Task Cancel_keeps_what_was_fetched_and_the_next_install_resumes() => Ui(async () =>
    {
        // Downloads are staged under .staging in a folder named from the slug and the build id,
        // and each file is written to a name ending in .part while it downloads.
        var staged = Path.Combine(_services.Installs.Root, ".staging", $"sea-raid-{_game.LiveBuildId:N}", "data");
        var locked = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        // Once the big file is streaming, the server's state lock is held, so the next file's
        // request waits inside the server until the job has been cancelled.
        var holder = new Thread(() =>
        {
            // The holder thread takes the store lock only after the big file has bytes on disk,
            // and keeps it until the test releases it. Both waits time out after 30 seconds so a
            // failure cannot hang the run.
            SpinWait.SpinUntil(() => new FileInfo(Path.Combine(staged, "big.bin.part")) is { Exists: true, Length: > 0 }, 30_000);
            lock (_server.Store.Sync) { locked.Set(); release.Wait(30_000); }
        });
        holder.Start();
        Row.PrimaryCommand.Execute(null);
        var job = Row.Job!;
        // The wait runs on the thread pool so the UI thread stays free for the download's own
        // continuations.
        Assert.True(await Task.Run(() => locked.Wait(30_000)));
        // Once small.bin.part appears, that file's request has started and is held inside the
        // server, so at cancel time one file is partly fetched and another is pending.
        await Until(() => File.Exists(Path.Combine(staged, "small.bin.part")));
        Row.PrimaryCommand.Execute(null);    // the same button cancels
        await job.Completion;
        // The lock is released only after the job has finished cancelling, and the holder thread
        // is then joined.
        release.Set();
        holder.Join();

        Assert.Equal(DownloadState.Cancelled, job.State);
        // A cancelled install leaves no installs record, yet its partial files stay for the next
        // attempt.
        Assert.Null(_services.Installs.Get(_game.Id));
        // The big file is not on the server any more: the next install must take it from what it kept.
        File.Delete(_server.Store.BlobPath(Convert.ToHexStringLower(SHA256.HashData(Big))));
        // With the big file's blob gone from the server, this install can finish only by resuming
        // from the kept .part data.
        job = await RunAsync(() => Row.PrimaryCommand.Execute(null));
        Assert.Equal(DownloadState.Done, job.State);
        Assert.Equal(Big, File.ReadAllBytes(Installed("data/big.bin")));
    });

    [Fact]
    public Task Update_to_a_new_live_build_reuses_unchanged_files() => Ui(async () =>
    {
        await RunAsync(() => Row.PrimaryCommand.Execute(null));
        var small2 = RandomNumberGenerator.GetBytes(500);
        Release("2.0", ("game.exe", Exe), ("data/big.bin", Big), ("data/small.bin", small2));
        // Unchanged files must come from the previous install, not the server.
        File.Delete(_server.Store.BlobPath(Convert.ToHexStringLower(SHA256.HashData(Big))));

        // Here the call returns 1, for the one installed game whose live build changed. Only
        // small.bin differs; big.bin has to come from the 1.0 install because its blob was
        // deleted. Once version 2.0 is recorded, the update button goes away.
        Assert.Equal(1, await Library.UpdateInstalledGamesAsync());
        await Row.Job!.Completion;

        Assert.Equal(DownloadState.Done, Row.Job.State);
        Assert.Equal("2.0", _services.Installs.Get(_game.Id)!.Version);
        Assert.Equal(small2, File.ReadAllBytes(Installed("data/small.bin")));
        Assert.Equal(Big, File.ReadAllBytes(Installed("data/big.bin")));
        Assert.False(Row.ShowUpdate);
    });

    [Fact]
    public Task Repair_replaces_a_damaged_file() => Ui(async () =>
    {
        await RunAsync(() => Row.PrimaryCommand.Execute(null));
        // The damaged copy keeps the right length of 1000 bytes but is all zeros, so a size check
        // alone would pass it; after the repair, VerifyAsync reports no problems.
        File.WriteAllBytes(Installed("data/small.bin"), new byte[1000]);

        var job = await RunAsync(() => Row.RepairCommand.Execute(null));

        Assert.Equal(DownloadState.Done, job.State);
        Assert.Equal(Small, File.ReadAllBytes(Installed("data/small.bin")));
        Assert.Empty(await _services.Installs.VerifyAsync(_services.Installs.Get(_game.Id)!));
    });

    [Fact]
    public Task Uninstall_asks_first_then_removes_the_folder() => Ui(async () =>
    {
        await RunAsync(() => Row.PrimaryCommand.Execute(null));

        // AskUninstall only turns on the confirmation; KeepInstalled backs out with the files
        // untouched, and ConfirmUninstall does the removal.
        Row.AskUninstallCommand.Execute(null);
        Assert.True(Row.IsConfirmingUninstall);
        Row.KeepInstalledCommand.Execute(null);
        Assert.True(File.Exists(Installed("game.exe")));
        Row.AskUninstallCommand.Execute(null);
        // This game's staging leftovers go; another game whose slug starts with "sea-raid-" keeps its own.
        var staging = Path.Combine(_services.Installs.Root, ".staging");
        // Both folders start with "sea-raid-", so matching by that prefix alone would remove the
        // other game's folder too; the expected result keeps it.
        var own = Directory.CreateDirectory(Path.Combine(staging, $"sea-raid-{Guid.NewGuid():N}")).FullName;
        var other = Directory.CreateDirectory(Path.Combine(staging, $"sea-raid-deluxe-{Guid.NewGuid():N}")).FullName;
        Row.ConfirmUninstallCommand.Execute(null);

        Assert.False(Directory.Exists(Installed("")));
        Assert.Equal("Install", Row.PrimaryText);
        Assert.Equal((false, true), (Directory.Exists(own), Directory.Exists(other)));
    });

    [Fact]
    public Task A_job_that_fails_outright_ends_failed_and_a_new_one_can_start() => Ui(async () =>
    {
        // Enqueue accepts any work delegate, and Task.Yield makes the exception surface after the
        // job is running rather than from the call itself. The job ends Failed with the
        // exception's message as Error, and the same game can then be enqueued again as a new job.
        var job = _main.Downloads.Enqueue(_game.Id, "Sea Raid", "Install", async (_, _) =>
        {
            await Task.Yield();
            throw new HttpRequestException("The network is down.");
        });
        await job.Completion;

        Assert.Equal((DownloadState.Failed, "The network is down."), (job.State, job.Error));
        Assert.NotSame(job, _main.Downloads.Enqueue(_game.Id, "Sea Raid", "Install", (_, _) => Task.CompletedTask));
    });

    [Fact]
    public Task A_reload_while_signed_out_keeps_a_running_repair_on_its_row() => Ui(async () =>
    {
        await RunAsync(() => Row.PrimaryCommand.Execute(null));
        // After sign-out, a repair whose work waits on a TaskCompletionSource stays running
        // through the reload. The reloaded row comes from local installs, labelled as installed on
        // this PC, still busy and bound to the same job. Completing the source lets the job end
        // before the shell is disposed.
        _services.Api.SignOut();
        var running = new TaskCompletionSource();
        var job = _main.Downloads.Enqueue(_game.Id, "Sea Raid", "Repair", (_, _) => running.Task);

        await Library.LoadAsync();

        Assert.Equal(("Installed on this PC", true), (Row.Source, Row.IsBusy));
        Assert.Same(job, Row.Job);
        running.SetResult();
        await job.Completion;
    });

    [Fact]
    public Task Play_starts_the_executable_with_the_sign_in_arguments() => Ui(async () =>
    {
        if (OperatingSystem.IsWindows()) return;   // the stand-in executable is a shell script
        await RunAsync(() => Row.PrimaryCommand.Execute(null));
        // User read, write and execute are granted so the script can run as a program.
        File.SetUnixFileMode(Installed("game.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // ExecuteAsync waits for the launch to be handled; the script itself is then waited out
        // through IsRunning before its output is read.
        await Row.PrimaryCommand.ExecuteAsync(null);
        Assert.Null(Library.Message);
        await Until(() => !Row.IsRunning);

        // args.txt holds the arguments on one line separated by spaces. The code is cut from the
        // first one, and all three must appear in order: code, server address, and game id in its
        // D format. The server store has to map that code to this game.
        var args = File.ReadAllText(Installed("args.txt")).Trim().Split(' ');
        var code = args[0]["-taltatia-code=".Length..];
        Assert.Equal(["-taltatia-code=" + code, "-taltatia-server=" + _server.BaseUrl.AbsoluteUri, "-taltatia-game=" + _game.Id.ToString("D")], args);
        lock (_server.Store.Sync) Assert.Equal(_game.Id, _server.Store.LaunchCodes[code].Game);
    });

    [Fact]
    public Task Hit_list_remove_takes_the_game_off_the_server_list() => Ui(async () =>
    {
        // The game is added through the API, so the page shows it only after LoadAsync; removing
        // the row empties both the page and the server's list.
        await _services.Api.AddToHitListAsync(_game.Id);
        var hitList = _main.HitList;
        await hitList.LoadAsync();
        Assert.Equal("1 game", hitList.CountLabel);

        await hitList.Items[0].RemoveCommand.ExecuteAsync(null);

        Assert.Empty(hitList.Items);
        Assert.True(hitList.IsEmpty);
        Assert.Empty(await _services.Api.GetHitListAsync());
    });

    [Fact]
    public Task Integration_toggles_are_saved_and_filter_the_library() => Ui(async () =>
    {
        // FakeScanner reports one installed game for the first launcher and none for the second,
        // and Library.External lists that one game. Turning IntegrateSteam off writes the settings
        // file at once, before any reload, and the next library load drops the external game.
        var integrations = _main.Integrations;
        await integrations.ActivateAsync();
        Assert.Equal(["Steam: 1 installed game", "Epic Games: Not found on this PC"], integrations.Found.Select(f => $"{f.Launcher}: {f.Status}"));
        Assert.Equal("Portal", Library.External.Single().Title);

        integrations.IntegrateSteam = false;

        Assert.False(DesktopSettings.Load(DesktopSettings.FilePath, _ => null).IntegrateSteam);
        await Library.LoadAsync();
        Assert.Empty(Library.External);
    }, new AppServices
    {
        Settings = _services.Settings, Api = _services.Api, BrowserEngine = _services.BrowserEngine,
        BrowserStorage = _services.BrowserStorage, Installs = _services.Installs, StorePages = _services.StorePages,
        Externals = new FakeScanner(),
    });

    /// <summary>
    /// Returns fixed scan results so the integration test does not depend on the machine it runs
    /// on; Launch does nothing.
    /// </summary>
    private sealed class FakeScanner : IExternalLibraryScanner
    {
        public IReadOnlyList<ExternalScanResult> Scan() =>
        [
            new(ExternalLauncher.Steam, true, [new ExternalGame(ExternalLauncher.Steam, "400", "Portal", null, "steam://rungameid/400")]),
            new(ExternalLauncher.Epic, false, []),
        ];

        public void Launch(ExternalGame game) { }
    }
}

/// <summary>The other launchers' files, as they leave them, read by the parsers.</summary>
public sealed class ExternalLibraryParserTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, removed with all its contents on Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("taltatia-external-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Missing parent folders are created first, so tests can write nested paths in any order; the
    /// full path is returned.
    /// </summary>
    private string Write(string path, string text)
    {
        var full = Path.Combine(_dir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    /// <summary>
    /// Builds a minimal app manifest in the quoted key-value format. installdir repeats the name,
    /// which is why the expected install folder ends in the game's name; braces are doubled inside
    /// the interpolated string.
    /// </summary>
    private static string Acf(string id, string name, int flags) =>
        $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{id}\"\n\t\"name\"\t\t\"{name}\"\n\t\"StateFlags\"\t\t\"{flags}\"\n\t\"installdir\"\t\t\"{name}\"\n}}\n";

    [Fact]
    public void Steam_reads_every_library_and_keeps_fully_installed_games()
    {
        var second = Path.Combine(_dir, "Second");
        Write("Steam/steamapps/libraryfolders.vdf",
            $"// written by Steam\n\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{Path.Combine(_dir, "Steam").Replace("\\", "\\\\")}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{second.Replace("\\", "\\\\")}\"\n\t}}\n}}\n");
        // Only the manifests with flags 4 and 6, apart from the shared redistributables entry, are
        // expected back; the one with flags 1026 and the unparsable file are dropped without
        // failing the scan.
        Write("Steam/steamapps/appmanifest_440.acf", Acf("440", "Team Fortress 2", 4));
        Write("Steam/steamapps/appmanifest_228980.acf", Acf("228980", "Steamworks Common Redistributables", 4));
        Write("Second/steamapps/appmanifest_620.acf", Acf("620", "Portal 2", 6));
        Write("Second/steamapps/appmanifest_730.acf", Acf("730", "Downloading", 1026));
        Write("Second/steamapps/appmanifest_1.acf", "\"AppState\" { broken");

        var games = ExternalLibraries.ScanSteam(Path.Combine(_dir, "Steam"));

        // Results come from both libraries in title order, so the second library's game comes
        // first. Its launch target is built from its app id, and its folder sits under that
        // library's common folder.
        Assert.Equal(["Portal 2", "Team Fortress 2"], games.Select(g => g.Title));
        Assert.Equal("steam://rungameid/620", games[0].LaunchTarget);
        Assert.Equal(Path.Combine(second, "steamapps", "common", "Portal 2"), games[0].InstallDir);
    }

    [Fact]
    public void Epic_keeps_complete_games_and_builds_the_launcher_link()
    {
        // Each item is a JSON install manifest, and only the name, the categories and the
        // incomplete flag vary between them.
        static string Item(string name, string cats, bool incomplete = false) =>
            $$"""{"AppName":"{{name}}App","CatalogNamespace":"ns1","CatalogItemId":"item1","DisplayName":"{{name}}","InstallLocation":"C:\\Epic\\{{name}}","AppCategories":[{{cats}}],"bIsIncompleteInstall":{{(incomplete ? "true" : "false")}}}""";
        Write("Manifests/a.item", Item("Fortnite", "\"public\",\"games\""));
        Write("Manifests/b.item", Item("Half", "\"games\"", incomplete: true));
        Write("Manifests/c.item", Item("Editor", "\"engines\""));
        Write("Manifests/d.item", "{ not json");

        // Only the complete item in the games category is kept, while the incomplete one, the
        // engines-only one and the broken JSON are skipped. The launch link joins namespace, item
        // id and app name with URL-encoded colons, and a missing folder gives an empty result.
        var game = Assert.Single(ExternalLibraries.ScanEpic(Path.Combine(_dir, "Manifests")));

        Assert.Equal("Fortnite", game.Title);
        Assert.Equal("com.epicgames.launcher://apps/ns1%3Aitem1%3AFortniteApp?action=launch&silent=true", game.LaunchTarget);
        Assert.Empty(ExternalLibraries.ScanEpic(Path.Combine(_dir, "Missing")));
    }

    [Fact]
    public void Gog_keeps_standalone_games_whose_exe_is_inside_their_folder()
    {
        // Of the four entries only the first is kept. The second has a parent id, the third's
        // executable lies in a sibling folder whose name merely starts with the game folder's
        // name, and the fourth has a non-numeric id.
        var games = ExternalLibraries.ScanGog(
        [
            new("1207658924", "Witcher", @"C:\GOG\Witcher", @"C:\GOG\Witcher\bin\witcher.exe", null),
            new("1207658925", "Witcher DLC", @"C:\GOG\Witcher", @"C:\GOG\Witcher\dlc.exe", "1207658924"),
            new("1207658926", "Elsewhere", @"C:\GOG\Foo", @"C:\GOG\FooBar\foo.exe", null),
            new("abc", "Bad id", @"C:\GOG\Bar", @"C:\GOG\Bar\bar.exe", null),
        ]);

        var game = Assert.Single(games);
        Assert.Equal(("Witcher", ExternalLauncher.Gog), (game.Title, game.Launcher));
        Assert.EndsWith("witcher.exe", game.LaunchTarget);
    }
}

