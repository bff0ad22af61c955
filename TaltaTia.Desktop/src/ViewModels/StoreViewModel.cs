/*
 * Fills the store tab with cards: the studio's showcase titles that match the search first, then
 * the backend catalog, with cover art fetched afterwards in the background. Every load bumps a
 * generation counter, and a load that has been overtaken drops its API results, its art lookups,
 * its errors and its loading flag, so a slow earlier search can't overwrite a later one. Opening
 * and claiming catalog games report their outcome through the same Message banner that shows
 * offline errors. Where a game opens is decided by callbacks passed in by the owner; without them
 * the open actions do nothing.
 */
using System.Collections.ObjectModel;
using System.Net;
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

public sealed partial class StoreViewModel : ViewModelBase
{
    private AppServices _services;
    private Action<ShowcaseGame>? _openGame;
    private Func<GameSummaryDto, Task>? _openCatalogGame;

    /// <param name="openCatalogGame">Opens a catalog game's detail page, for
    /// titles that have a slug but no local manifest.</param>
    public StoreViewModel(AppServices services, Action<ShowcaseGame>? openGame = null,
                          Func<GameSummaryDto, Task>? openCatalogGame = null)
    {
        _services = services;
        _openGame = openGame;
        _openCatalogGame = openCatalogGame;
        Games = new ObservableCollection<GameCardViewModel>();
        _search = "";
        _isEmpty = true;
        // Read once here, while Featured re-reads the showcase on every access.
        FeaturedImage = LoadImage(_services.Showcase.FirstOrDefault()?.HeaderPath);
    }

    public ObservableCollection<GameCardViewModel> Games { get; }
    [ObservableProperty] private string _search;
    [ObservableProperty] private string? _message;      // offline / error, shown as a banner
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isEmpty;

    /// <summary>
    /// 0 gives "0 games", 1 gives "1 game", 3 gives "3 games".
    /// </summary>
    public string CountLabel => Games.Count == 1 ? "1 game" : $"{Games.Count} games";

    // ---- the featured hero: the showcase's first product ----
    public ShowcaseGame? Featured => _services.Showcase.FirstOrDefault();
    public bool HasFeatured => Featured is not null;
    public Avalonia.Media.Imaging.Bitmap? FeaturedImage { get; }

    [RelayCommand]
    private void OpenFeatured()
    {
        // Does nothing when the showcase is empty or no open callback was given.
        if (Featured is { } game) _openGame?.Invoke(game);
    }

    // Re-opening the tab shows the cards already loaded rather than a blank
    // catalog until the user remembers to press Refresh.
    public override Task ActivateAsync() => Games.Count == 0 ? LoadAsync() : Task.CompletedTask;

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Captured so the code after each await can tell whether a newer load has started since.
        var generation = ++_loadGeneration;
        IsLoading = true;
        Message = null;
        // Showcase cards are added before the await, so they show while the catalog request is
        // still pending.
        Games.Clear();

        // The trimmed term filters showcase titles and picks the empty-result message; the API
        // below receives the untrimmed Search text.
        var search = Search.Trim();

        // The studio's own showcase products are always listed first, matched
        // against the same search term as the backend catalog.
        foreach (var game in _services.Showcase
                     .Where(g => search.Length == 0 || g.Title.Contains(search, StringComparison.OrdinalIgnoreCase)))
        {
            Games.Add(GameCardViewModel.ForShowcase(game, _openGame));
        }
        UpdateCount();

        try
        {
            var games = await _services.Api.GetGamesAsync(Search);
            // A stale result is dropped, leaving the newer load's cards in place.
            if (generation != _loadGeneration) return;

            var withArt = new List<(GameCardViewModel Card, GameSummaryDto Game)>();
            foreach (var g in games)
            {
                // Badge: a free game shows "FREE", a positive price is formatted, and a non-free
                // game priced 0 gets no badge.
                var card = new GameCardViewModel(g.Title, g.ShortDescription, g.DeveloperName, g.Slug)
                {
                    Badge = g.IsFree ? "FREE" : g.PriceMinor > 0
                                     ? PriceRules.Format(g.PriceMinor, g.Currency) : null,
                    Open = new AsyncRelayCommand(() => OpenAsync(g)),
                };
                Games.Add(card);
                withArt.Add((card, g));
            }

            // Not awaited, so the list and the loading flag finish before any art arrives.
            _ = LoadArtAsync(withArt, generation);

            // The count includes showcase cards, so this message appears only when both sources
            // came up empty.
            if (Games.Count == 0)
                Message = string.IsNullOrEmpty(search)
                    ? "No games are published yet."
                    : "No games match your search.";
        }
        catch (ApiException ex) when (generation == _loadGeneration)
        {
            // Only the current load reports errors; the catch below silently swallows failures
            // from an overtaken load.
            Message = "The store is offline. " + ex.Message;
        }
        catch (ApiException)
        {
        }
        finally
        {
            // UpdateCount still runs for a stale load, which is harmless because it only reads the
            // current Games list.
            if (generation == _loadGeneration) IsLoading = false;
            UpdateCount();
        }
    }

    // Cover art comes from the game's own store page, looked up without ever
    // blocking the list itself.
    private async Task LoadArtAsync(List<(GameCardViewModel Card, GameSummaryDto Game)> cards, int generation)
    {
        foreach (var (card, game) in cards)
        {
            // Checked before each lookup; covers are fetched one at a time in list order.
            if (generation != _loadGeneration) return;
            if (await _services.StorePages.HeaderAsync(game) is { } path)
                card.Image = LoadImage(path);
        }
    }

    internal async Task OpenAsync(GameSummaryDto g)
    {
        // With no callback, nothing happens and any existing banner stays.
        if (_openCatalogGame is null) return;
        Message = null;
        try { await _openCatalogGame(g); }
        catch (ApiException ex) { Message = "Couldn't open " + g.Title + ": " + ex.Message; }
    }

    internal async Task ClaimAsync(GameSummaryDto g)
    {
        // Checked locally, before any request is made.
        if (!_services.Api.IsSignedIn)
        {
            Message = "Sign in (Account → Profile) to add " + g.Title + " to your library.";
            return;
        }

        try
        {
            await _services.Api.ClaimGameAsync(g.Id);
            Message = g.Title + " is in your library. Install it from Library.";
        }
        catch (ApiException ex) when (ex.Status == HttpStatusCode.Conflict)
        {
            // HTTP 409 Conflict is taken to mean the game is already owned.
            Message = g.Title + " is already in your library.";
        }
        catch (ApiException ex) { Message = ex.Message; }
    }

    private void UpdateCount()
    {
        IsEmpty = Games.Count == 0;
        // CountLabel is computed, so it needs an explicit change notification.
        OnPropertyChanged(nameof(CountLabel));
    }

    /// <summary>Loads a cover image. A missing or unreadable file yields no art
    /// rather than a broken card.</summary>
    internal static Avalonia.Media.Imaging.Bitmap? LoadImage(string? path)
    {
        // File.Exists avoids an exception for a missing path; any failure while decoding becomes
        // null.
        try { return path is not null && File.Exists(path) ? new Avalonia.Media.Imaging.Bitmap(path) : null; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Incremented only in LoadAsync; the current value identifies the newest load.
    /// </summary>
    private int _loadGeneration;
}
