/*
 * Builds the library from three sources: games installed on this PC, the signed-in account's
 * entitlements from the server, and games that other launchers report. LoadAsync rebuilds the
 * Games and External collections, and a generation counter stops an older, slower load from
 * overwriting a newer one. The per-row install, update and repair actions queue work on the shared
 * downloads view model and attach the resulting job to the row. The Finished event then refreshes
 * that row from the install catalogue. PlayAsync fetches a one-time sign-in code, may add an
 * invite argument, launches the process and clears IsRunning when it exits.
 */
using System.Collections.ObjectModel;
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>
/// The launcher's library.
/// </summary>
public sealed partial class LibraryViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly DownloadsViewModel _downloads;
    /// <summary>
    /// Each LoadAsync increments this at its start. A load that resumes after an await and finds a
    /// different value has been superseded, so it stops before touching the collections.
    /// </summary>
    private int _loadGeneration;

    public ObservableCollection<LibraryGameViewModel> Games { get; } = new();
    public ObservableCollection<ExternalGameViewModel> External { get; } = new();

    public LibraryViewModel(AppServices services, DownloadsViewModel downloads)
    {
        _services = services;
        _downloads = downloads;
        // A job whose game has no row in Games, for example after a reload dropped it, changes
        // nothing here unless it failed.
        downloads.Finished += (_, job) =>
        {
            // A finished install turns into a playable entry only after the catalogue is re-read.
            var row = Games.FirstOrDefault(g => g.GameId == job.GameId);
            if (row is not null) row.Refresh(_services.Installs.Get(job.GameId), null);
            if (job.State == DownloadState.Failed) Message = $"{job.Title}: {job.Error}";
        };
    }

    [ObservableProperty] private string? _message;
    [ObservableProperty] private string? _notice;
    [ObservableProperty] private bool _hasExternal;
    [ObservableProperty] private bool _isEmpty;

    public override Task ActivateAsync() => LoadAsync();

    /// <summary>
    /// Works without signing in: the list is built from what is installed on this PC, and
    /// the server's entitlements are layered in once they arrive. Whatever finishes later
    /// never overwrites a newer load.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        // Example: two loads overlap, so the first gets generation 1 and the second gets 2. When
        // the first one's server call returns, 1 != 2, so it returns without clearing Games.
        var generation = ++_loadGeneration;
        Message = null;
        Notice = null;

        // This is read before any await, so one snapshot serves both the owned rows and the
        // leftover installed rows.
        var installed = _services.Installs.List();
        List<EntitlementDto>? owned = null;
        if (_services.Api.IsSignedIn)
        {
            try { owned = await _services.Api.GetLibraryAsync(); }
            catch (ApiException ex) { Notice = $"{ex.Message} Installed games can still be played."; }
            // This check follows the only server await on this path. The signed-out path has no
            // await before Games is rebuilt.
            if (generation != _loadGeneration) return;
        }
        else
        {
            Notice = "Sign in (Account → Profile) to see and install the games you own.";
        }

        Games.Clear();
        // owned stays null when signed out or when the server call failed. In that case this loop
        // adds nothing and every installed game goes to the next loop.
        foreach (var entitlement in owned ?? new List<EntitlementDto>())
        {
            var row = new LibraryGameViewModel(this, entitlement.GameId, entitlement.GameTitle,
                entitlement.GameSlug, SourceText(entitlement.Source), owns: true);
            // This is null when the game is owned but not on disk, so the row offers Install.
            row.Refresh(installed.FirstOrDefault(i => i.GameId == entitlement.GameId), entitlement.CurrentVersion);
            // This reattaches a download that was still running before the reload, so the row
            // keeps showing it.
            row.AttachJob(_downloads.ActiveFor(entitlement.GameId));
            Games.Add(row);
        }
        // Installed but not on the account's entitlement list (owned with the server down, or
        // the account was moved). Never orphan a game that is on the disk.
        foreach (var left in installed.Where(i => owned is null || owned.All(o => o.GameId != i.GameId)))
        {
            // Example: with owned [A] and installed [A, B], B reads "Not owned by this account"
            // with Owns false. With owned null, B reads "Installed on this PC" with Owns true, so
            // Uninstall keeps its row.
            var row = new LibraryGameViewModel(this, left.GameId, left.Title, left.Slug,
                owned is null ? "Installed on this PC" : "Not owned by this account",
                owns: owned is null);
            row.Refresh(left, null);
            // A repair or update still running for it stays on its row, as for the owned rows.
            row.AttachJob(_downloads.ActiveFor(left.GameId));
            Games.Add(row);
        }

        // Games that other PC launchers already have installed. Scanned off the UI thread
        // so navigation doesn't freeze on a slow disk or a network drive.
        if (_services.Externals is { } scanner)
        {
            // Scan runs on a thread-pool thread. The generation check after it discards the
            // results of a superseded load.
            var finds = await Task.Run(scanner.Scan);
            if (generation != _loadGeneration) return;

            External.Clear();
            // Only launchers that the settings integrate with contribute, and each find can add
            // several games.
            foreach (var find in finds.Where(f => _services.Settings.Integrates(f.Launcher)))
                foreach (var game in find.Games)
                    External.Add(new ExternalGameViewModel(this, game));
        }
        else
        {
            // Clearing here drops the rows from an earlier load when no scanner exists.
            External.Clear();
        }
        HasExternal = External.Count > 0;

        // External games count too, so a PC that has only other launchers' games is not shown as
        // empty.
        IsEmpty = Games.Count == 0 && External.Count == 0;
        // This matches only a successful, signed-in call that returned no entitlements. When
        // signed out or after a failed call, owned is null and the Notice explains instead.
        if (IsEmpty && owned is { Count: 0 })
            Message = "You don't own any TaltaTia games yet. Free games in the Store can be added to your library.";
    }

    /// <summary>
    /// Every source other than Purchased or Free shows as "Granted".
    /// </summary>
    private static string SourceText(EntitlementSource source) => source switch
    {
        EntitlementSource.Purchased => "Purchased",
        EntitlementSource.Free => "Free",
        _ => "Granted",
    };

    // ---- actions (invoked per-item) ------------------------------------

    internal void Install(LibraryGameViewModel item, string kind)
    {
        var api = _services.Api;
        var installs = _services.Installs;
        // The delegate runs later under the downloads queue, using the services captured above and
        // the token the queue supplies. The kind value is only the job's label, so "Update" runs
        // the same manifest fetch and install.
        var job = _downloads.Enqueue(item.GameId, item.Title, kind, async (progress, ct) =>
        {
            var manifest = await api.GetInstallManifestAsync(item.GameId, ct);
            await installs.InstallAsync(manifest, api, progress, ct);
        });
        item.AttachJob(job);
    }

    /// <summary>
    /// Installs the pending update for every game in the library that has one. Games that
    /// are currently running are skipped and left to the normal Update button once they close.
    /// </summary>
    public async Task<int> UpdateInstalledGamesAsync()
    {
        // Reloading first makes ShowUpdate reflect the server's current versions. The reload
        // replaces the rows in Games.
        await LoadAsync();
        var started = 0;
        // ToList snapshots the rows to update before any job is queued.
        foreach (var item in Games.Where(g => g.ShowUpdate).ToList())
        {
            var game = item.Installed;
            // A row with no installed record is not checked for a running process and is queued
            // like the rest.
            if (game is not null && _services.Installs.IsRunning(game)) continue;
            Install(item, "Update");
            started++;
        }
        // This counts queued jobs only, so skipped running games are excluded.
        return started;
    }

    internal void Repair(LibraryGameViewModel item)
    {
        var game = item.Installed;
        // Nothing is queued for a game that isn't installed.
        if (game is null) return;
        var api = _services.Api;
        var installs = _services.Installs;
        var job = _downloads.Enqueue(item.GameId, item.Title, "Repair", async (progress, ct) =>
        {
            var bad = await installs.VerifyAsync(game, null, ct);
            // When verification finds no bad files, the job ends without downloading anything.
            if (bad.Count == 0) return;
            await installs.RepairAsync(game, api, progress, ct);
        });
        item.AttachJob(job);
    }

    /// <summary>
    /// Launches a game for a party invite opened from the browser. When that isn't possible
    /// the reason is returned to the caller instead of surfacing only as the library banner.
    /// </summary>
    public async Task<string?> JoinInviteAsync(Guid gameId, Guid inviteId)
    {
        // An invite can arrive before the library has been loaded, so one load runs here and the
        // lookup below decides the outcome.
        if (Games.All(g => g.GameId != gameId)) await LoadAsync();
        var item = Games.FirstOrDefault(g => g.GameId == gameId);
        if (item is null) return "That game isn't in your library.";
        var installed = item.Installed;
        if (installed is null) return $"Install {item.Title} from your library first, then press Join again.";
        // The row flag covers launches from this view. The process check also catches a running
        // game that the flag doesn't know about.
        if (item.IsRunning || _services.Installs.IsRunning(installed))
            return $"{item.Title} is already running: accept the invite in the game.";
        if (item.IsBusy) return $"{item.Title} is still downloading. Press Join again when it's done.";

        await PlayAsync(item, inviteId);
        // After a successful launch this is null, because PlayAsync clears it and a signed-in
        // launch sets nothing. Any text returned is the reason the join failed.
        return Message;
    }

    internal async Task PlayAsync(LibraryGameViewModel item, Guid? inviteId = null)
    {
        var installed = item.Installed;
        if (installed is null || item.IsRunning) return;
        Message = null;

        var arguments = await SignInArgumentsAsync(installed);
        if (inviteId is { } invitation)
        {
            // An invite needs a signed-in game, so without a code the launch is abandoned rather
            // than started unsigned.
            if (arguments.Count == 0)
            {
                // ??= keeps the specific reason that SignInArgumentsAsync already set. The generic
                // text applies only when signed out, where nothing was set.
                Message ??= $"{item.Title} couldn't be signed in to TaltaTia, so it can't join the invite.";
                return;
            }
            // The "D" format gives 32 hex digits in hyphenated 8-4-4-4-12 groups.
            arguments.Add("-taltatia-invite=" + invitation.ToString("D"));
        }
        try
        {
            var process = _services.Installs.Launch(installed, arguments);
            // The flag is set before Exited is hooked, so the handler's reset always comes after
            // it.
            item.IsRunning = true;
            // Without EnableRaisingEvents, Exited never fires.
            process.EnableRaisingEvents = true;
            // Exited is raised off the UI thread, so the flag is reset through the dispatcher.
            process.Exited += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => item.IsRunning = false);
            if (process.HasExited) item.IsRunning = false;   // exited before we hooked it
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception
                                      or InvalidDataException)
        {
            // A missing/unreadable start file or a refusing OS is a normal runtime condition:
            // show it on the row rather than through the fatal handler, whose dialog reads as
            // if the launcher had crashed.
            Message = ex.Message;
        }
    }

    /// <summary>
    /// A launch code for the game to trade into its session, plus where to trade it.
    /// Empty when there is no code to hand over: signed out, or TaltaTia can't be reached.
    /// The game still starts; it just will not be signed in.
    /// </summary>
    private async Task<List<string>> SignInArgumentsAsync(InstalledGame game)
    {
        var api = _services.Api;
        if (!api.IsSignedIn) return [];

        try
        {
            // A slow server delays the start by at most ten seconds. The timeout arrives as
            // OperationCanceledException, which is caught below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var code = await api.GetLaunchCodeAsync(game.GameId, cts.Token);
            // A null code starts the game unsigned and sets no message.
            if (code is null) return [];

            return
            [
                "-taltatia-code=" + code.Code,
                "-taltatia-server=" + api.BaseAddress.AbsoluteUri,
                "-taltatia-game=" + game.GameId.ToString("D"),
            ];
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or OperationCanceledException)
        {
            // Only ApiException has a message worth showing. Network errors and the timeout get
            // the generic text instead. This is set even though the game then starts, so the
            // banner reports the unsigned start.
            Message = $"Started {game.Title} without TaltaTia sign-in: {(ex as ApiException)?.Message ?? "TaltaTia can't be reached."}";
            return [];
        }
    }

    internal void Uninstall(LibraryGameViewModel item)
    {
        var game = item.Installed;
        if (game is null) return;
        try
        {
            // Only IOException is caught. When deletion fails, the row is left unchanged.
            _services.Installs.Uninstall(game);
            // If the account no longer owns it the row disappears; otherwise go back to offering Install.
            if (item.Owns) item.Refresh(null, item.AvailableVersion);
            else Games.Remove(item);
        }
        catch (IOException ex)
        {
            Message = ex.Message;
        }
    }

    internal void LaunchExternal(ExternalGameViewModel item)
    {
        try
        {
            // When no external scanner exists, this does nothing and shows no message.
            _services.Externals?.Launch(item.Game);
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception
                                      or InvalidOperationException)
        {
            Message = $"Couldn't start {item.Title} through {item.Game.LauncherName}: {ex.Message}";
        }
    }
}
