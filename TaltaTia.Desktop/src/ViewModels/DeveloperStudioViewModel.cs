/*
 * Backs a developer screen that loads the signed-in user's studio and games, registers a studio,
 * creates and publishes games, edits the selected game's store page, price and media, and scans
 * and uploads build folders. Choosing a game drives most of the flow: assigning SelectedGame
 * resets the sign-in toggle and starts the page and build loads. ReloadGamesAsync is called after
 * almost every server change, and it always ends by assigning SelectedGame. Two generation
 * counters make sure only the newest page or build load shows its result. Most actions go through
 * Run or PageRun, which set a busy flag and turn ApiException into a user message.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;

namespace TaltaTia.Desktop.ViewModels;

public sealed partial class DeveloperStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Shared API and store-page services; every server call in this class goes through
    /// _services.Api.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// Optional callback that PreviewPageAsync hands the selected game's id to; when it is null,
    /// previewing does nothing.
    /// </summary>
    private readonly Func<Guid, Task>? _preview;
    /// <summary>
    /// Replaced by each upload, so CancelUpload cancels only the most recent upload.
    /// </summary>
    private CancellationTokenSource? _uploadCts;

    /// <summary>The folder picker, set by the window.</summary>
    public Func<Task<string?>>? PickFolder { get; set; }

    public DeveloperStudioViewModel(AppServices services, Func<Guid, Task>? preview = null)
    {
        _services = services;
        _preview = preview;
        // HasNoGames is computed, so it needs a change notice whenever the collection changes,
        // including the Clear and Add calls in ReloadGamesAsync.
        Games.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoGames));
        // When the session changes, the studio, game list and selected game no longer belong to
        // the current account, so they are dropped (clearing the selection empties its page and
        // builds), the next visit loads again, and the sign-in-dependent flags are re-raised.
        services.Api.SessionChanged += (_, _) =>
        {
            Studio = null;
            Loaded = false;
            Games.Clear();
            SelectedGame = null;
            OnPropertyChanged(nameof(IsSignedIn));
            OnPropertyChanged(nameof(NeedsStudio));
        };
    }

    public bool IsSignedIn => _services.Api.IsSignedIn;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStudio), nameof(NeedsStudio), nameof(StudioTitle))]
    public partial DeveloperDto? Studio { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NeedsStudio))]
    public partial bool Loaded { get; set; }

    public bool HasStudio => Studio is not null;
    /// <summary>
    /// True only after a load has finished and found no studio. This keeps the registration form
    /// hidden until a load has actually run.
    /// </summary>
    public bool NeedsStudio => IsSignedIn && Loaded && Studio is null;
    public string StudioTitle => Studio?.StudioName ?? "";

    [ObservableProperty] public partial string StudioName { get; set; } = "";
    [ObservableProperty] public partial string? Website { get; set; }
    [ObservableProperty] public partial string? Message { get; set; }
    [ObservableProperty] public partial bool IsBusy { get; set; }

    // --- games ---------------------------------------------------------
    public ObservableCollection<DeveloperGameItem> Games { get; } = new();
    public bool HasNoGames => Games.Count == 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection), nameof(CanPublishGame))]
    public partial DeveloperGameItem? SelectedGame { get; set; }

    public bool HasSelection => SelectedGame is not null;
    /// <summary>
    /// The property pattern is false when nothing is selected or the game is already published.
    /// </summary>
    public bool CanPublishGame => SelectedGame?.Dto is { IsPublished: false };

    [ObservableProperty] public partial bool ShowNewGame { get; set; }
    [ObservableProperty] public partial string NewSlug { get; set; } = "";
    [ObservableProperty] public partial string NewTitle { get; set; } = "";
    [ObservableProperty] public partial string NewPitch { get; set; } = "";
    [ObservableProperty] public partial string NewDescription { get; set; } = "";
    [ObservableProperty] public partial bool NewIsFree { get; set; } = true;

    // --- uploading a build ---------------------------------------------
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBuild), nameof(BuildSummary), nameof(CanUpload))]
    public partial PackagedBuild? Packaged { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUpload))]
    public partial string? SelectedExecutable { get; set; }
    public ObservableCollection<string> Executables { get; } = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUpload))]
    public partial string BuildVersion { get; set; } = "1.0.0";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUpload))]
    public partial bool IsUploading { get; set; }
    [ObservableProperty] public partial double UploadPercent { get; set; }
    [ObservableProperty] public partial string? UploadStatus { get; set; }

    public bool HasBuild => Packaged is not null;
    public string BuildSummary => Packaged is null
        ? ""
        : $"{Packaged.Files.Count:N0} files · {Format.Bytes(Packaged.TotalSize)} · {Packaged.Folder}";
    /// <summary>
    /// Every condition must hold at once. There must be a scanned build with at least one file, a
    /// chosen executable, a version that passes BuildRules.IsVersion, no upload in progress, and a
    /// selected game. Each input property notifies CanUpload for this reason.
    /// </summary>
    public bool CanUpload => Packaged is { Files.Count: > 0 }
                             && SelectedExecutable is not null
                             && BuildRules.IsVersion(BuildVersion)
                             && !IsUploading
                             && HasSelection;

    /// <summary>
    /// Whether a game's owners must sign in to the TaltaTia account the launcher holds on
    /// this machine to play it. Saved as soon as it changes, for the game that's selected.
    /// </summary>
    [ObservableProperty] public partial bool OnlineSignIn { get; set; }

    /// <summary>
    /// Result or error text from the last sign-in toggle save.
    /// </summary>
    [ObservableProperty] public partial string? OnlineMessage { get; set; }

    /// <summary>
    /// Set while the code itself assigns OnlineSignIn, so OnOnlineSignInChanged can tell a user
    /// toggle from a sync and skip the save.
    /// </summary>
    private bool _syncingOnline;

    partial void OnSelectedGameChanged(DeveloperGameItem? value)
    {
        // CanUpload depends on HasSelection, which the attribute above does not list, so it is
        // raised by hand here.
        OnPropertyChanged(nameof(CanUpload));
        // Copies the selected game's stored setting into the toggle without saving it back.
        // Without the guard, every selection change would send a save request.
        _syncingOnline = true;
        OnlineSignIn = value?.Dto.OnlineSignIn ?? false;
        _syncingOnline = false;
        OnlineMessage = null;
        // Both loads are fire-and-forget. Their generation counters discard results if the
        // selection changes again before they finish.
        _ = LoadPageAsync();
        _ = LoadBuildsAsync();
    }

    partial void OnOnlineSignInChanged(bool value)
    {
        // Only user changes reach the server; the task is not awaited, and its errors are handled
        // inside SaveOnlineSignInAsync.
        if (!_syncingOnline) _ = SaveOnlineSignInAsync(value);
    }

    public async Task SaveOnlineSignInAsync(bool on)
    {
        // Captures the selection once, so a selection change during the await does not redirect
        // the save or the reload.
        var sel = SelectedGame;
        if (sel is null) return;
        OnlineMessage = null;
        try
        {
            await _services.Api.SetOnlineSignInAsync(sel.Dto.Id, on);
            // Reloading re-reads the game from the server. This also reselects it, which re-syncs
            // OnlineSignIn from the saved value under the guard.
            await ReloadGamesAsync(sel.Dto.Id);
            OnlineMessage = on
                ? "TaltaTia sign-in is on. From the next Play, the launcher passes the game a one-time code (-taltatia-code=, -taltatia-server=, -taltatia-game=)."
                : "TaltaTia sign-in is off. The launcher starts the game without a code.";
        }
        catch (ApiException e)
        {
            OnlineMessage = e.Message;
            // Puts the toggle back after a failed save. The guard stops the revert from sending a
            // second, opposite save.
            _syncingOnline = true;
            OnlineSignIn = !on;
            _syncingOnline = false;
        }
    }

    // --- versions ------------------------------------------------------
    /// <summary>A game's builds, newest first. Reloaded when the selected game changes.</summary>
    public ObservableCollection<StudioBuildItem> Builds { get; } = new();
    /// <summary>
    /// Not raised by Builds itself; ShowBuilds raises it after refilling the list.
    /// </summary>
    public bool HasBuilds => Builds.Count > 0;

    [ObservableProperty] public partial string? BuildsMessage { get; set; }

    /// <summary>
    /// Each LoadBuildsAsync takes a new number, and only a load whose number is still current may
    /// show its list or error. For example, if load 3 is still waiting when load 4 starts, load 3's
    /// reply is dropped and a failure in it is swallowed by the second catch.
    /// </summary>
    private int _buildsGeneration;
    private int _pageGeneration;

    /// <summary>
    /// With no selection, the list is cleared at once, and the counter still advances so any older
    /// load in flight is discarded.
    /// </summary>
    public async Task LoadBuildsAsync()
    {
        var generation = ++_buildsGeneration;
        if (SelectedGame is not { } sel)
        {
            ShowBuilds([]);
            return;
        }
        try
        {
            var list = await _services.Api.GetBuildsAsync(sel.Dto.Id);
            if (generation == _buildsGeneration) ShowBuilds(list);
        }
        catch (ApiException e) when (generation == _buildsGeneration)
        {
            BuildsMessage = "Couldn't load the builds: " + e.Message;
        }
        catch (ApiException) { }
    }

    /// <summary>
    /// Rebuilds the whole list from the given order. Each item gets this view model so it can call
    /// MakeLiveAsync.
    /// </summary>
    private void ShowBuilds(IEnumerable<StudioBuildDto> list)
    {
        Builds.Clear();
        foreach (var b in list) Builds.Add(new StudioBuildItem(this, b));
        OnPropertyChanged(nameof(HasBuilds));
    }

    /// <summary>Puts a version back in front. Anyone who hasn't gone past it is moved to it.</summary>
    internal async Task MakeLiveAsync(StudioBuildItem item)
    {
        if (SelectedGame is not { } sel) return;
        BuildsMessage = null;
        Message = null;
        // The live build is found before the call, because ShowBuilds replaces the items
        // afterwards. For example, if the live build was created after the chosen one, older is
        // true and the message warns about rolling players back.
        var current = Builds.FirstOrDefault(b => b.Dto.IsLive);
        var older = current is not null && current.Dto.CreatedUtc > item.Dto.CreatedUtc;
        try
        {
            // Bumping the counter makes any LoadBuildsAsync already in flight drop its reply, so
            // an older list cannot overwrite the one the server returns here.
            _buildsGeneration++;
            var list = await _services.Api.SetLiveBuildAsync(sel.Dto.Id, item.Dto.Id);
            ShowBuilds(list);
            // The game is reloaded too, since changing the live build can change the game's data;
            // this also reselects the game and starts a fresh builds load.
            await ReloadGamesAsync(sel.Dto.Id);
            BuildsMessage = $"Version {item.Dto.Version} is live. " + (older
                ? "Players who have a newer version are moved back to it at their next update."
                : "Players who own the game get it as an update.");
        }
        catch (ApiException e)
        {
            BuildsMessage = e.Message;
        }
    }

    // --- the store page ------------------------------------------------
    /// <summary>Picks image/video files. First argument: videos; second: screenshots.</summary>
    public Func<bool, bool, Task<IReadOnlyList<string>>>? PickFiles { get; set; }

    [ObservableProperty] public partial string PageTitle { get; set; } = "";
    [ObservableProperty] public partial string PagePitch { get; set; } = "";
    [ObservableProperty] public partial string PageDescription { get; set; } = "";
    [ObservableProperty] public partial string PageRelease { get; set; } = "";
    /// <summary>Comma-separated.</summary>
    [ObservableProperty] public partial string PageGenres { get; set; } = "";
    /// <summary>One feature per line.</summary>
    [ObservableProperty] public partial string PageFeatures { get; set; } = "";
    [ObservableProperty] public partial string PageMinimum { get; set; } = "";
    [ObservableProperty] public partial string PageRecommended { get; set; } = "";

    /// <summary>Free to play.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPaid))]
    public partial bool PageIsFree { get; set; }
    public bool IsPaid => !PageIsFree;
    /// <summary>The price as it's typed and read back, for example <c>19.99</c>.</summary>
    [ObservableProperty] public partial string PagePrice { get; set; } = "";
    [ObservableProperty] public partial string PageCurrency { get; set; } = "USD";
    /// <summary>
    /// The currency choices come straight from PriceRules.Currencies.
    /// </summary>
    public IReadOnlyList<string> Currencies { get; } = PriceRules.Currencies;

    [ObservableProperty] public partial string? PageMessage { get; set; }
    [ObservableProperty] public partial string? MediaStatus { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditPage))]
    public partial bool PageLoaded { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditPage))]
    public partial bool PageBusy { get; set; }
    /// <summary>
    /// Editing is allowed only once the page has loaded for the current selection and no page
    /// action is running.
    /// </summary>
    public bool CanEditPage => PageLoaded && !PageBusy;
    public bool HasMedia => Media.Count > 0;

    public ObservableCollection<StudioMediaItem> Media { get; } = new();

    /// <summary>For a new header or screenshot set.</summary>
    [ObservableProperty] public partial string NewMediaCaption { get; set; } = "";

    /// <summary>
    /// Opens the selected game's page for editing.
    /// </summary>
    public async Task LoadPageAsync()
    {
        // Works the same way as the builds counter: the form is emptied and locked at once, and
        // only the newest load may fill it or report an error.
        var generation = ++_pageGeneration;
        PageLoaded = false;
        Media.Clear();
        OnPropertyChanged(nameof(HasMedia));
        if (SelectedGame is not { } sel) return;
        try
        {
            var page = await _services.Api.GetDeveloperGameAsync(sel.Dto.Id);
            // A newer load has started, so this page belongs to an earlier selection and must not
            // fill the form.
            if (generation != _pageGeneration) return;
            Fill(page);
            PageLoaded = true;
        }
        catch (ApiException e) when (generation == _pageGeneration)
        {
            PageMessage = "Couldn't load the store page: " + e.Message;
        }
        catch (ApiException) { }
    }

    private void Fill(GameDetailDto page)
    {
        PageTitle = page.Title;
        PagePitch = page.ShortDescription;
        PageDescription = page.Description;
        PageRelease = page.ReleaseNote;
        // Null genre or feature lists show as empty text. Features go one per line to match the
        // split in SavePageAsync.
        PageGenres = string.Join(", ", page.Genres ?? []);
        PageFeatures = string.Join(Environment.NewLine, page.Features ?? []);
        PageMinimum = page.MinimumRequirements;
        PageRecommended = page.RecommendedRequirements;
        PageIsFree = page.IsFree;
        // PriceMinor is divided by 100 and shown with two invariant-culture decimals, so 1999
        // shows as "19.99". Zero or less shows an empty box.
        PagePrice = page.PriceMinor > 0 ? (page.PriceMinor / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "";
        PageCurrency = page.Currency;
        ShowMedia(page.Id, page.Slug, page.Media ?? []);
    }

    private void ShowMedia(Guid gameId, string slug, IEnumerable<GameMediaDto> media)
    {
        Media.Clear();
        foreach (var m in media) Media.Add(new StudioMediaItem(this, gameId, slug, m));
        OnPropertyChanged(nameof(HasMedia));
        // Each thumbnail loads on its own, without being awaited, so the list appears before the
        // images arrive.
        foreach (var m in Media) _ = m.LoadThumbnailAsync(_services.StorePages);
    }

    [RelayCommand]
    public Task SavePageAsync() => PageRun(async sel =>
    {
        // Stays 0 for a free game or an empty price box. A paid game with 0 is handled below by a
        // note instead of a price update.
        long priceMinor = 0;
        if (!PageIsFree && PagePrice.Trim().Length > 0)
        {
            var price = PriceRules.Parse(PagePrice);
            // The parsed value must fall between 99 and 99999. Those bounds are also formatted
            // into the message, so the hint matches the limits checked here.
            if (price is null or < PriceRules.MinPriceMinor or > PriceRules.MaxPriceMinor)
            {
                PageMessage = $"Enter a price from {PriceRules.Format(PriceRules.MinPriceMinor, PageCurrency)} to {PriceRules.Format(PriceRules.MaxPriceMinor, PageCurrency)}, like 19.99.";
                // Returns before any server call, so an invalid price means nothing is saved, not
                // even the text fields.
                return;
            }
            priceMinor = price.Value;
        }

        var page = await _services.Api.UpdateStorePageAsync(sel.Dto.Id, new UpdateStorePageRequest(
            PageTitle.Trim(),
            PagePitch.Trim(),
            PageDescription.Trim(),
            PageRelease.Trim(),
            PageGenres.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            PageFeatures.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            PageMinimum.Trim(),
            PageRecommended.Trim()));
        var priceNote = "";
        // The price call is made only when the server's reply differs from the form in free state,
        // amount or currency. If the form says paid but the amount is 0, no price call is made and
        // the user is told to set a price.
        if (page.IsFree != PageIsFree || (!PageIsFree && (page.PriceMinor != priceMinor || page.Currency != PageCurrency)))
            if (PageIsFree || priceMinor > 0)
            {
                page = await _services.Api.UpdatePriceAsync(sel.Dto.Id, new UpdatePriceRequest(PageIsFree, priceMinor, PageCurrency));
                priceNote = PageIsFree ? " It's free now." : " Price: " + PriceRules.Format(page.PriceMinor, page.Currency) + ".";
            }
            else priceNote = " Set a price to put it on sale.";
        // The form is refilled from the server's final reply, so the user sees the values that
        // were actually stored.
        Fill(page);
        await ReloadGamesAsync(sel.Dto.Id);
        PageMessage = "Store page saved." + priceNote + (page.IsPublished ? " Players see the changes the next time they open it." : "");
    });

    [RelayCommand] public Task AddHeaderAsync() => AddMediaAsync("header");
    [RelayCommand] public Task AddScreenshotsAsync() => AddMediaAsync("screenshot");
    [RelayCommand] public Task AddVideoAsync() => AddMediaAsync("video");

    private async Task AddMediaAsync(string kind)
    {
        if (PickFiles is null) return;
        // The first flag asks for video files when MediaRules treats the kind as video. The second
        // is true only for screenshots.
        var files = await PickFiles(MediaRules.KindIsVideo(kind), kind == "screenshot");
        if (files.Count > 0) await UploadMediaAsync(kind, files);
    }

    public Task UploadMediaAsync(string kind, IReadOnlyList<string> files)
    {
        return PageRun(async sel =>
        {
            var caption = NewMediaCaption.Trim();
            // Files are sent one at a time, in order. The first failure ends the loop, and PageRun
            // reports it.
            for (var i = 0; i < files.Count; i++)
            {
                var name = Path.GetFileName(files[i]);
                // Reading the length of a missing file throws an IOException, which PageRun turns
                // into its "Couldn't read that file" message.
                var size = new FileInfo(files[i]).Length;
                MediaStatus = $"Uploading {name} ({i + 1} of {files.Count})…";
                var api = _services.Api;
                var path = files[i];
                // The upload runs on a worker thread, so its progress callback posts each status
                // update back to Avalonia's UI thread. The API and path are copied into locals
                // first so the lambda captures this file's values.
                await Task.Run(() => api.UploadMediaAsync(sel.Dto.Id, kind, caption, path,
                    sent => Avalonia.Threading.Dispatcher.UIThread.Post(
                        () => MediaStatus = $"Uploading {name}: {Format.Bytes(sent)} of {Format.Bytes(size)}")));
            }
            NewMediaCaption = "";
            MediaStatus = null;
            // The media list is re-read from the server only after every file is sent, so it shows
            // the stored order.
            var page = await _services.Api.GetDeveloperGameAsync(sel.Dto.Id);
            ShowMedia(page.Id, page.Slug, page.Media ?? []);
            PageMessage = files.Count == 1 ? "Added " + Path.GetFileName(files[0]) + "." : $"Added {files.Count} files.";
        }, onError: () => MediaStatus = null);
    }

    internal Task RemoveMediaAsync(StudioMediaItem item) => PageRun(async sel =>
    {
        await _services.Api.DeleteMediaAsync(sel.Dto.Id, item.Dto.Id);
        // The item is removed locally after the server deletes it, without fetching the list
        // again.
        Media.Remove(item);
        OnPropertyChanged(nameof(HasMedia));
        PageMessage = "Removed " + item.Label.ToLowerInvariant() + ".";
    });

    /// <summary>Moves an item within its own kind, so a video can't land on top of a screenshot.</summary>
    internal Task MoveMediaAsync(StudioMediaItem item, int delta) => PageRun(async sel =>
    {
        // Only items of the same kind are swapped. For example, with Media h1, s1, s2, v1, moving
        // s2 by -1 swaps the group to s2, s1.
        var group = Media.Where(m => m.Dto.Kind == item.Dto.Kind).ToList();
        var from = group.IndexOf(item);
        var to = from + delta;
        // Moving past either end of the group does nothing and sends no request.
        if (to < 0 || to >= group.Count) return;
        (group[from], group[to]) = (group[to], group[from]);
        // The other kinds come first, then the reordered group; in the example the ids sent are
        // h1, v1, s2, s1. The list is then rebuilt in whatever order the server returns.
        var ids = Media.Where(m => m.Dto.Kind != item.Dto.Kind)
            .Concat(group).Select(m => m.Dto.Id).ToList();
        var order = await _services.Api.ReorderMediaAsync(sel.Dto.Id, ids);
        ShowMedia(sel.Dto.Id, sel.Dto.Slug, order);
    });

    [RelayCommand]
    public Task PreviewPageAsync() => PageRun(async sel =>
    {
        if (_preview is not null) await _preview(sel.Dto.Id);
    });

    private async Task PageRun(Func<DeveloperGameItem, Task> action, Action? onError = null)
    {
        // Every page action needs a selection and silently does nothing without one. The selection
        // is passed in, so the action keeps working on the same game even if the user selects
        // another.
        if (SelectedGame is not { } sel) return;
        PageBusy = true;
        PageMessage = null;
        try
        {
            await action(sel);
        }
        catch (ApiException ex)
        {
            // Only ApiException and IOException are turned into page messages; the finally block
            // always unlocks the page.
            onError?.Invoke();
            PageMessage = ex.Message;
        }
        catch (IOException ex)
        {
            onError?.Invoke();
            PageMessage = "Couldn't read that file: " + ex.Message;
        }
        finally
        {
            PageBusy = false;
        }
    }

    // --- loading -------------------------------------------------------
    public override Task ActivateAsync()
    {
        // Loads only once while signed in. After a successful load, reopening the screen does not
        // fetch again; LoadAsync must be called for that.
        if (!IsSignedIn || Loaded) return Task.CompletedTask;
        return LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (!IsSignedIn)
        {
            // Signing out here clears Loaded, which hides the registration prompt through
            // NeedsStudio.
            Loaded = false;
            return;
        }
        await Run(async () =>
        {
            Studio = await _services.Api.GetDeveloperAsync();
            // Loaded is set even when no studio exists, and that is what makes NeedsStudio show
            // the registration form.
            Loaded = true;
            // The current selection's id is passed so the same game stays selected after a refresh
            // if it still exists.
            if (Studio is not null) await ReloadGamesAsync(SelectedGame?.Dto.Id);
        });
    }

    private async Task ReloadGamesAsync(Guid? select)
    {
        var list = await _services.Api.GetMyGamesAsync();
        Games.Clear();
        foreach (var g in list) Games.Add(new DeveloperGameItem(g));
        // Falls back to the first game when the wanted id is missing or null. With an empty list
        // this is null, which clears the page and builds.
        SelectedGame = Games.FirstOrDefault(g => g.Dto.Id == select) ?? Games.FirstOrDefault();
        // Raised by hand because the new item may have a different publish state even when
        // selection notifications do not fire.
        OnPropertyChanged(nameof(CanPublishGame));
    }

    // --- studio registration -------------------------------------------
    [RelayCommand]
    public Task RegisterStudioAsync() => Run(async () =>
    {
        // A blank website is sent as null rather than as an empty string.
        Studio = await _services.Api.RegisterDeveloperAsync(StudioName.Trim(), string.IsNullOrWhiteSpace(Website) ? null : Website.Trim());
        Loaded = true;
        // Opens the new-game form straight away, matching the message that asks for a first game.
        ShowNewGame = true;
        Message = $"{Studio.StudioName} is registered. Create your first game.";
    });

    // --- creating a game -----------------------------------------------
    [RelayCommand]
    private void ToggleNewGame() => ShowNewGame = !ShowNewGame;

    [RelayCommand]
    public Task CreateGameAsync() => Run(async () =>
    {
        var game = await _services.Api.CreateGameAsync(new CreateGameRequest(
            NewSlug.Trim(), NewTitle.Trim(), NewPitch.Trim(), NewDescription.Trim(),
            CoverImageUrl: "", NewIsFree));
        // A chained assignment that clears all four text fields after a successful create. The
        // free flag keeps its last value.
        NewSlug = NewTitle = NewPitch = NewDescription = "";
        ShowNewGame = false;
        // Selects the newly created game, which also starts its page and builds loads.
        await ReloadGamesAsync(game.Id);
        Message = $"{game.Title} created as a draft. Upload a build, then publish it to the store. Your studio's copy is already in your Library.";
    });

    [RelayCommand]
    public Task PublishGameAsync() => Run(async () =>
    {
        if (SelectedGame is not { } sel) return;
        // Selection is reloaded using the id the server returns, so CanPublishGame turns false
        // once the game is published.
        var game = await _services.Api.PublishGameAsync(sel.Dto.Id);
        await ReloadGamesAsync(game.Id);
        Message = $"{game.Title} is live in the store.";
    });

    // --- uploading a build ---------------------------------------------
    [RelayCommand]
    public async Task ChooseFolderAsync()
    {
        if (PickFolder is null) return;
        var folder = await PickFolder();
        if (folder is not null) await ScanAsync(folder);
    }

    /// <summary>
    /// Reads the folder a developer pointed at and offers its executables. Hashes every
    /// file; the count updates as it goes.
    /// </summary>
    public Task ScanAsync(string folder)
    {
        return Run(async () =>
        {
            // The previous build and executable list are cleared first, so CanUpload stays false
            // while the scan runs.
            Packaged = null;
            Executables.Clear();
            UploadStatus = "Reading files…";
            // Progress is created on the UI thread and captures its synchronization context, so
            // the hashing count can update UploadStatus safely from the worker.
            var progress = new Progress<(int Done, int Total)>(p => UploadStatus = $"Hashing files: {p.Done:N0} of {p.Total:N0}");
            try
            {
                var build = await Task.Run(() => BuildPackager.ScanAsync(folder, progress));
                foreach (var exe in build.Executables) Executables.Add(exe);
                SelectedExecutable = build.SuggestedExecutable;
                Packaged = build;
                UploadStatus = null;
                // At most the first three problems are shown, joined into one message. A scan with
                // no problems clears the message.
                Message = build.Problems.Count > 0 ? string.Join(" ", build.Problems.Take(3)) : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                UploadStatus = null;
                Message = "Couldn't read that folder: " + e.Message;
            }
        });
    }

    [RelayCommand]
    public async Task UploadAsync()
    {
        // Rechecks CanUpload and copies the game, build and executable into locals. The upload
        // then uses these values even if the properties change while it runs.
        if (!CanUpload || SelectedGame is not { } game || Packaged is not { } build || SelectedExecutable is not { } exe) return;

        IsUploading = true;
        Message = null;
        UploadPercent = 0;
        _uploadCts = new CancellationTokenSource();
        var progress = new Progress<UploadProgress>(p =>
        {
            // A reported total of 0 bytes shows as 100%. Otherwise the percent is rounded to one
            // decimal, so 512 of 2048 bytes shows 25.0.
            UploadPercent = p.BytesToSend == 0 ? 100 : Math.Round(100.0 * p.BytesSent / p.BytesToSend, 1);
            // The byte and file counts are added only when there are new files to send; otherwise
            // just the stage text is shown.
            UploadStatus = p.FilesToSend == 0
                ? p.Stage
                : $"{p.Stage} · {Format.Bytes(p.BytesSent)} of {Format.Bytes(p.BytesToSend)} ({p.FilesSent} of {p.FilesToSend} new files)";
        });

        try
        {
            var version = BuildVersion.Trim();
            var api = _services.Api;
            var ct = _uploadCts.Token;
            // The token is passed both to Task.Run and to the packager, so a cancel before the
            // work starts and a cancel during it both end in OperationCanceledException.
            var result = await Task.Run(
                () => BuildPackager.UploadAndPublishAsync(api, game.Dto.Id, version, exe, build, progress, ct), ct);

            UploadPercent = 100;
            UploadStatus = null;
            await ReloadGamesAsync(game.Dto.Id);
            // Builds are loaded directly as well, so the new version appears even if reselecting
            // the game does not raise a change.
            await LoadBuildsAsync();
            Message = $"Version {result.Version} of {game.Dto.Title} is live: {result.FileCount:N0} files, {Format.Bytes(result.TotalSize)}. " +
                      "Players who own it can install or update it from their Library.";
        }
        catch (OperationCanceledException)
        {
            // The cancel path keeps a status line instead of clearing it, so the user sees the
            // note about retrying.
            UploadStatus = "Upload cancelled. Uploading the same version again only sends what's missing.";
        }
        catch (ApiException e)
        {
            UploadStatus = null;
            Message = e.Message;
        }
        catch (IOException e)
        {
            UploadStatus = null;
            Message = "Couldn't read a build file: " + e.Message;
        }
        finally
        {
            // Always runs, so the upload button comes back whether the upload succeeds, fails or
            // is cancelled.
            IsUploading = false;
        }
    }

    [RelayCommand]
    private void CancelUpload() => _uploadCts?.Cancel();

    // --- plumbing ------------------------------------------------------
    private async Task Run(Func<Task> action)
    {
        IsBusy = true;
        Message = null;
        try
        {
            await action();
        }
        catch (ApiException e)
        {
            // Only ApiException is turned into a message here. Other exceptions leave Run,
            // although IsBusy is still cleared by the finally block.
            Message = e.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
