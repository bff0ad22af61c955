/*
 * Drives the launcher's self-update and the games' auto-update from the Updates tab. The
 * constructor takes the channel and toggles from saved settings and picks up any build already
 * staged. CheckNowAsync asks the updater for a newer release on the chosen channel, downloads it
 * off the UI thread while reporting progress, and sets ReadyVersion, which drives the bell.
 * Restart hands off to the updater and then invokes ShutdownForRestart, which the host sets.
 * RunBackgroundAsync is one loop that runs launcher checks and game updates on separate timers,
 * reading the saved settings on each pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>
/// The Updates settings tab: the launcher's own release channel, the in-place updater (check,
/// download, restart), and the bell pop-up that announces a pending update or that games were updated.
/// </summary>
public sealed partial class UpdatesViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly LibraryViewModel _library;
    /// <summary>
    /// One-slot gate so a manual check and the background loop never run CheckNowAsync together; a
    /// second caller returns at once instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);

    public UpdatesViewModel(AppServices services, LibraryViewModel library)
    {
        _services = services;
        _library = library;

        // An unknown saved channel falls back to stable, so the picker always holds a value from
        // Channels.
        Channel = LauncherReleases.IsChannel(services.Settings.UpdateChannel)
            ? services.Settings.UpdateChannel : LauncherReleases.Stable;
        AutoUpdateLauncher = services.Settings.AutoUpdateLauncher;
        AutoUpdateGames = services.Settings.AutoUpdateGames;

        // A build staged right before this launch must not re-download.
        if (Updater?.ReadyUpdate() is { } ready)
        {
            ReadyVersion = ready.Version;
            Status = $"TaltaTia {ready.Version} is ready. Restart to update.";
        }
        else
        {
            // Shows the updater's reason when it gives one; with no updater or no reason, shows
            // the placeholder.
            Status = Updater?.DisabledReason ?? "Not checked yet.";
        }
    }

    public IReadOnlyList<string> Channels { get; } = LauncherReleases.Channels;

    private LauncherUpdater? Updater => _services.Updater;

    public TimeSpan LauncherCheckInterval { get; set; } = TimeSpan.FromHours(6);
    public TimeSpan GameCheckInterval { get; set; } = TimeSpan.FromMinutes(30);
    public TimeSpan FirstCheckDelay { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Set by the host to close the app; Restart calls it only after the updater has started the
    /// restart, and the app does not exit if it is left null.
    /// </summary>
    public Action? ShutdownForRestart { get; set; }

    /// <summary>
    /// Falls back to LauncherUpdater.RunningVersion when no updater was built, so the tab always
    /// has a version to show.
    /// </summary>
    public string CurrentVersion => Updater?.CurrentVersion ?? LauncherUpdater.RunningVersion();

    public bool CanUpdate => Updater?.CanUpdate == true;

    [ObservableProperty] private string _channel;
    [ObservableProperty] private bool _autoUpdateLauncher;
    [ObservableProperty] private bool _autoUpdateGames;
    [ObservableProperty] private string _status;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private double _progress;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCheck))] private bool _isWorking;
    /// <summary>
    /// ReadyVersion is the only marker of a staged launcher build: IsReady, HasNotice and BellText
    /// derive from it and refresh when it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsReady), nameof(BellText), nameof(HasNotice))]
    private string? _readyVersion;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(BellText), nameof(HasNotice))]
    private string? _gameNotice;

    public bool IsReady => ReadyVersion is not null;
    public bool CanCheck => CanUpdate && !IsWorking;

    public bool HasNotice => IsReady || GameNotice is not null;

    /// <summary>
    /// A staged launcher update takes priority over any game notice in the bell.
    /// </summary>
    public string BellText => IsReady
        ? $"TaltaTia {ReadyVersion} is ready: restart to update."
        : GameNotice ?? "No notifications yet";

    [RelayCommand]
    public async Task<bool> CheckNowAsync()
    {
        if (Updater is not { CanUpdate: true } u)
        {
            Status = Updater?.DisabledReason ?? "Updates aren't available here.";
            return false;
        }
        // WaitAsync(0) tries once without blocking; if another check holds the gate, this reports
        // whether a build is already staged and does not start a second download.
        if (!await _busy.WaitAsync(0).ConfigureAwait(true))
        {
            return IsReady;
        }

        IsWorking = true;
        try
        {
            Status = "Checking for updates…";
            LauncherReleaseDto? release = await u.CheckAsync(Channel).ConfigureAwait(true);
            if (release is null)
            {
                // No newer release was found, but one may already be staged, so the bell still
                // announces it.
                if (u.ReadyUpdate() is { } pending)
                {
                    ReadyVersion = pending.Version;
                    Status = $"TaltaTia {pending.Version} is ready. Restart to update.";
                    return true;
                }
                Status = $"TaltaTia is up to date ({u.CurrentVersion}).";
                return false;
            }

            // Blank or whitespace notes are stored as null.
            Notes = string.IsNullOrWhiteSpace(release.Notes) ? null : release.Notes;
            Status = $"Downloading TaltaTia {release.Version}…";
            Progress = 0;
            // Progress<T> posts to the context it was created on, so these updates run on the UI
            // thread while the download runs on the pool; a Fraction of 0.42 puts 42 on the bar
            // and 42% in the status.
            var progress = new Progress<InstallProgress>(p =>
            {
                Progress = p.Fraction * 100;
                Status = $"Downloading TaltaTia {release.Version}… {p.Fraction:P0}";
            });
            // Task.Run keeps the download's synchronous work off the UI thread, and
            // ConfigureAwait(true) brings the following assignments back to it. The download has
            // no cancellation token.
            await Task.Run(() => u.DownloadAsync(release, Channel, progress, CancellationToken.None)).ConfigureAwait(true);
            Progress = 100;
            ReadyVersion = release.Version;
            Status = $"TaltaTia {release.Version} is ready. Restart to update.";
            return true;
        }
        catch (LauncherUpdateRejectedException ex)
        {
            Status = ex.Message;
            return false;
        }
        catch (ApiException ex)
        {
            Status = $"Couldn't check for updates: {ex.Message}";
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // A network or filesystem failure mid-download must surface as a status line, not
            // crash the Settings window's command.
            Status = $"The update didn't download: {ex.Message} It will be tried again later.";
            return false;
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the gate is always released
            // and CanCheck turns true again.
            IsWorking = false;
            _busy.Release();
        }
    }

    /// <summary>Clicked from the bell: restart right away.</summary>
    [RelayCommand]
    public void RestartNow()
    {
        // The result is discarded; on failure Restart has already written the reason to Status.
        _ = Restart(null);
    }

    public bool Restart(IEnumerable<string>? args)
    {
        // If there is no updater or it declines to start the restart, the app keeps running and
        // only the status changes.
        if (Updater is not { } u || !u.StartRestart(args))
        {
            Status = "There's no downloaded update to restart into.";
            return false;
        }

        ShutdownForRestart?.Invoke();
        return true;
    }

    /// <summary>
    /// The background loop reads its toggles from _services.Settings, not from these properties, so
    /// a changed toggle only affects it once it has been applied there.
    /// </summary>
    public void ApplyTo(DesktopSettings s)
    {
        s.UpdateChannel = Channel;
        s.AutoUpdateLauncher = AutoUpdateLauncher;
        s.AutoUpdateGames = AutoUpdateGames;
    }

    public async Task<int> UpdateGamesAsync()
    {
        // When signed out, no games are updated and any earlier notice is left unchanged.
        if (!_services.Api.IsSignedIn)
        {
            return 0;
        }

        int count = await _library.UpdateInstalledGamesAsync().ConfigureAwait(true);
        // A count of 0 keeps the previous notice, so a quiet pass does not erase an earlier
        // message; a count of 3 gives "Updating 3 games in the background."
        GameNotice = count switch
        {
            0 => GameNotice,
            1 => "Updating 1 game in the background.",
            _ => $"Updating {count} games in the background.",
        };
        return count;
    }

    public async Task RunBackgroundAsync(CancellationToken ct)
    {
        // Both timers first fire FirstCheckDelay after the loop starts, which is 20 seconds by
        // default.
        DateTime nextLauncher = DateTime.UtcNow + FirstCheckDelay;
        DateTime nextGames = DateTime.UtcNow + FirstCheckDelay;
        while (!ct.IsCancellationRequested)
        {
            DateTime now = DateTime.UtcNow;
            if (now >= nextLauncher)
            {
                // The next due time is set before the check runs, so a failed or skipped check
                // still waits a full interval before trying again.
                nextLauncher = now + LauncherCheckInterval;
                // Once a build is staged, no further launcher checks run.
                if (_services.Settings.AutoUpdateLauncher && CanUpdate && !IsReady)
                {
                    await CheckNowAsync().ConfigureAwait(true);
                }
            }
            if (now >= nextGames)
            {
                nextGames = now + GameCheckInterval;
                if (_services.Settings.AutoUpdateGames)
                {
                    try
                    {
                        await UpdateGamesAsync().ConfigureAwait(true);
                    }
                    catch (ApiException)
                    {
                        // Transient: the next pass (or the manual button) tries again.
                    }
                }
            }

            // Sleeps until whichever timer is due first; with the defaults, games at 30 minutes
            // come before the launcher at 6 hours. If a long check has left that time in the past,
            // the wait becomes 1 second, because Task.Delay rejects a negative delay.
            TimeSpan wait = (nextLauncher < nextGames ? nextLauncher : nextGames) - DateTime.UtcNow;
            try
            {
                await Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.FromSeconds(1), ct)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Cancelling the token is the normal way to stop the loop, so the exception just
                // ends it.
                break;
            }
        }
    }
}
