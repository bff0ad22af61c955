/*
 * Card view models that send every user action to the owning LibraryViewModel and work out each
 * visible flag and label from the installed record, the announced version, the attached download
 * job and the running flag. Refresh and AttachJob swap those inputs in place, and RaiseAll then
 * re-raises the derived properties by hand, because none of them is generated. While a job is
 * attached, its own change events go through the same re-raise, so progress reaches the card
 * without the owner pushing it. External cards only forward a launch to the owner.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Media;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>
/// One account-entitled game and the lifecycle state the shell needs to show it: not installed, installed (offering an
/// update when the release feed is ahead), in flight, or currently running.
/// Stable for the session so a card keeps its focus ring and button state across feed refreshes.
/// </summary>
public sealed partial class LibraryGameViewModel : ObservableObject
{
    /// <summary>
    /// Target of every action command; the card itself never installs, plays, repairs or
    /// uninstalls.
    /// </summary>
    private readonly LibraryViewModel _owner;

    public LibraryGameViewModel(LibraryViewModel owner, Guid gameId, string title, string slug, string source, bool owns)
    {
        _owner = owner;
        GameId = gameId;
        Title = title;
        Slug = slug;
        Source = source;
        Owns = owns;
        Art = GameCardViewModel.ArtFor(slug);
        Initials = GameCardViewModel.InitialsOf(title);
    }

    public Guid GameId { get; }
    public string Title { get; }
    public string Slug { get; }

    /// <summary>Account flavour, e.g. "Free to play".</summary>
    public string Source { get; }

    /// <summary>False for cached/offline entries: the card then offers no play, update or repair.</summary>
    public bool Owns { get; }
    public IBrush Art { get; }
    public string Initials { get; }

    /// <summary>The on-disk record once downloaded and verified; null while absent.</summary>
    public InstalledGame? Installed { get; private set; }

    /// <summary>Newest released version the server has announced for this game, when known.</summary>
    public string? AvailableVersion { get; private set; }

    /// <summary>The in-flight install/repair/update, when one is running.</summary>
    public DownloadJob? Job { get; private set; }

    /// <summary>
    /// A change of IsRunning raises only the six properties named here.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText), nameof(PrimaryText), nameof(CanPrimary), nameof(ShowUpdate), nameof(ShowUninstall), nameof(ShowRepair))]
    private bool isRunning;

    [ObservableProperty]
    private bool isConfirmingUninstall;

    public bool IsInstalled => Installed is not null;
    public bool IsBusy => Job is { IsActive: true };

    /// <summary>True when the release feed is ahead of what's on disk — the card offers an explicit update.</summary>
    public bool HasUpdate => Owns && Installed is not null && AvailableVersion is not null && AvailableVersion != Installed.Version;

    public bool ShowUpdate => HasUpdate && !IsBusy && !IsRunning;
    public bool ShowUninstall => IsInstalled && !IsBusy && !IsRunning;
    public bool ShowRepair => IsInstalled && Owns && !IsBusy && !IsRunning;
    public double Progress => Job?.Percent ?? 0;

    /// <summary>
    /// Order sets precedence: a job beats running, which beats an update. Installed v1.2 with feed
    /// 1.3 and no job gives "Update available · v1.2 → v1.3".
    /// </summary>
    public string StatusText => IsBusy ? $"{Job!.StateText} · {Job.Detail}"
        : IsRunning ? "Running"
        : HasUpdate ? $"Update available · v{Installed!.Version} → v{AvailableVersion}"
        : Installed is not null ? $"Installed · v{Installed.Version} · {Format.Bytes(Installed.Size)}"
        : AvailableVersion is not null ? $"Ready to install · v{AvailableVersion}"
        : "No build released yet";

    public string PrimaryText => IsBusy ? "Cancel" : IsRunning ? "Running" : Installed is not null ? "Play" : "Install";

    /// <summary>
    /// A busy card always allows Cancel. Otherwise an installed game needs Owns to play, and an
    /// absent one needs a known version to install, so an unowned installed game gets false.
    /// </summary>
    public bool CanPrimary => IsBusy || (!IsRunning && (Installed is not null ? Owns : AvailableVersion is not null));

    /// <summary>Folds in fresh disk/feed state without replacing the object (the card's bindings must survive a refresh mid-install).</summary>
    internal void Refresh(InstalledGame? installed, string? available)
    {
        Installed = installed;
        // A null feed value keeps the last known version, so a refresh without feed data does not
        // hide an update or the install offer.
        AvailableVersion = available ?? AvailableVersion;
        // Any open uninstall confirmation is closed whenever fresh state arrives.
        IsConfirmingUninstall = false;
        RaiseAll();
    }

    /// <summary>Attaches (or detaches, with null) the active job so the card mirrors its progress.</summary>
    internal void AttachJob(DownloadJob? job)
    {
        // The old job is unsubscribed before the swap, so a detached job's events no longer reach
        // this card.
        if (Job is not null) Job.PropertyChanged -= OnJobChanged;
        Job = job;
        if (job is not null) job.PropertyChanged += OnJobChanged;
        RaiseAll();
    }

    private void OnJobChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e) => RaiseAll();

    private void RaiseAll()
    {
        // Only these derived properties are raised; IsRunning and IsConfirmingUninstall raise
        // their own change events.
        foreach (var p in new[] { nameof(Installed), nameof(IsInstalled), nameof(IsBusy), nameof(HasUpdate), nameof(ShowUpdate), nameof(ShowUninstall), nameof(ShowRepair), nameof(Progress), nameof(StatusText), nameof(PrimaryText), nameof(CanPrimary) })
        {
            OnPropertyChanged(p);
        }
    }

    /// <summary>
    /// With concurrent runs off, the command stays disabled while PlayAsync is awaited, so a second
    /// click cannot start another launch.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task Primary()
    {
        // The busy check comes first, matching PrimaryText, so the same button acts as Cancel
        // during any job.
        if (IsBusy) { Job!.Cancel(); return; }
        if (Installed is not null)
        {
            await _owner.PlayAsync(this);
        }
        else if (AvailableVersion is not null)
        {
            _owner.Install(this, "Install");
        }
    }

    [RelayCommand]
    private void Update() => _owner.Install(this, "Update");

    [RelayCommand]
    private void Repair() => _owner.Repair(this);

    /// <summary>
    /// Uninstall takes two steps: this opens the confirmation, KeepInstalled closes it, and
    /// ConfirmUninstall hands the card to the owner.
    /// </summary>
    [RelayCommand]
    private void AskUninstall() => IsConfirmingUninstall = true;

    [RelayCommand]
    private void KeepInstalled() => IsConfirmingUninstall = false;

    [RelayCommand]
    private void ConfirmUninstall() => _owner.Uninstall(this);
}

/// <summary>A launcher-recorded title found by the local library scan but missing from the account feed (or while signed out).
/// Launch-only.</summary>
public sealed partial class ExternalGameViewModel : ObservableObject
{
    private readonly LibraryViewModel _owner;

    public ExternalGameViewModel(LibraryViewModel owner, ExternalGame game)
    {
        _owner = owner;
        Game = game;
        // Art is keyed on launcher plus id rather than a slug.
        Art = GameCardViewModel.ArtFor(game.Launcher + game.Id);
        Initials = GameCardViewModel.InitialsOf(game.Title);
    }

    public ExternalGame Game { get; }
    public string Title => Game.Title;
    public string Source => "Installed via " + Game.LauncherName;
    public IBrush Art { get; }
    public string Initials { get; }

    [RelayCommand]
    private void Play() => _owner.LaunchExternal(this);
}
