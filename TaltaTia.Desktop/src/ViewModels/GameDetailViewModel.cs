/*
 * Builds the bindable state for one game's store page: the list of facts, the gallery tiles, the
 * current selection, the lightbox and the trailer views. GameDetailViewModel creates one
 * MediaItemViewModel per media entry, and each tile keeps a reference back to the page so its own
 * Select command can set the page's Selected. Changing Selected moves the IsSelected flag from the
 * old tile to the new one and raises change notifications for every derived gallery property. It
 * also closes the lightbox when the new selection is not an image. Next, Previous and the lightbox
 * arrows all share one wrap-around stepping routine, and trailer views are created only when first
 * shown and then cached per media entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>The store page for one game: cover, purchase, description, gallery.</summary>
public sealed partial class GameDetailViewModel : ViewModelBase
{
    /// <summary>
    /// Invoked only by the Back command; the caller decides what going back means.
    /// </summary>
    private readonly Action _back;
    /// <summary>
    /// Null means no trailer playback: CanPlayTrailer is then false and TrailerNote explains why.
    /// </summary>
    private readonly ITrailerPlayerFactory? _player;

    public GameDetailViewModel(ShowcaseGame game, ITrailerPlayerFactory? player, Action back, PageActionViewModel? action = null)
    {
        Game = game;
        _player = player;
        _back = back;
        Action = action;

        HeaderImage = ImageLoader.Load(game.HeaderPath);
        // Each tile gets its position in the list, so Media[i].Index == i, which Step and Counter
        // rely on.
        Media = game.Media.Select((m, i) => new MediaItemViewModel(this, game, m, i, game.Media.Count)).ToList();

        // Facts appear in this order: Release, Developer, then Protagonist and Engine if present,
        // then Price if there is a catalog entry, and Platform last.
        var facts = new List<GameFact>
        {
            new("Release", string.IsNullOrEmpty(game.ReleaseNote) ? "To be announced" : game.ReleaseNote),
            new("Developer", game.Developer ?? "To be announced"),
        };
        if (game.Protagonist is { } protagonist) facts.Add(new GameFact("Protagonist", protagonist));
        if (game.Engine is { } engine) facts.Add(new GameFact("Engine", engine));
        if (game.Catalog is { } catalog)
        {
            // IsFree wins over any price; a game that is not free with PriceMinor 0 or below shows
            // "Not for sale yet"; only a positive minor-unit amount is formatted with its
            // currency.
            facts.Add(new GameFact("Price", catalog.IsFree ? "Free" : catalog.PriceMinor > 0
                ? PriceRules.Format(catalog.PriceMinor, catalog.Currency)
                : "Not for sale yet"));
        }
        facts.Add(new GameFact("Platform", "Windows"));
        Facts = facts;

        // Setting Selected here runs OnSelectedChanged, which marks the first tile as selected; it
        // stays null when the game has no media.
        Selected = Media.FirstOrDefault();
    }

    public ShowcaseGame Game { get; }

    public string Title => Game.Title;
    public string? ReleaseNote => Game.ReleaseNote;
    public string? Tagline => Game.Tagline;
    public IReadOnlyList<string> Description => Game.Description;
    public IReadOnlyList<string> Features => Game.Features;
    public bool HasFeatures => Game.Features.Count > 0;
    public string? MinimumRequirements => Game.MinimumRequirements;
    public string? RecommendedRequirements => Game.RecommendedRequirements;
    public bool HasMinimumRequirements => MinimumRequirements is not null;
    public bool HasRecommendedRequirements => RecommendedRequirements is not null;
    public bool HasRequirements => HasMinimumRequirements || HasRecommendedRequirements;

    public PageActionViewModel? Action { get; }
    public bool HasAction => Action is not null;
    public HitListToggleViewModel? HitList { get; init; }
    public Func<Task>? OpenCommunity { get; init; }
    public bool HasCommunity => OpenCommunity is not null;
    /// <summary>
    /// With no community callback the command finishes at once and does nothing.
    /// </summary>
    [RelayCommand] private Task Community() => OpenCommunity?.Invoke() ?? Task.CompletedTask;
    public bool HasNoAction => Action is null;
    public IReadOnlyList<string> Genres => Game.Genres;

    public IReadOnlyList<GameFact> Facts { get; }

    public Bitmap? HeaderImage { get; }

    /// <summary>Screenshots/trailers in display order (owned by this page).</summary>
    public IReadOnlyList<MediaItemViewModel> Media { get; }
    public bool HasMedia => Media.Count > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVideoSelected), nameof(IsImageSelected), nameof(CanPlayTrailer),
        nameof(Trailer), nameof(TrailerNote), nameof(SelectedImage), nameof(PosterImage), nameof(SelectedCaption), nameof(Counter))]
    public partial MediaItemViewModel? Selected { get; set; }

    public bool IsVideoSelected => Selected?.Media.IsVideo ?? false;
    public bool IsImageSelected => Selected is { Media.IsVideo: false };
    public string SelectedCaption => Selected?.Caption ?? "";
    /// <summary>
    /// For example, Index 2 with five items shows "3 / 5".
    /// </summary>
    public string Counter => Selected is null ? "" : $"{Selected.Index + 1} / {Media.Count}";

    /// <summary>Whether a video is selected and there is a player to show it in.</summary>
    public bool CanPlayTrailer => IsVideoSelected && _player is not null;

    public bool HasTrailer => Game.Media.Any(m => m.IsVideo);

    /// <summary>The player view for the selected video (null where there is none).</summary>
    public object? Trailer
    {
        get
        {
            if (!CanPlayTrailer) return null;
            // Selected cannot be null here, because CanPlayTrailer requires IsVideoSelected.
            return PlayerFor(Selected!.Media);
        }
    }

    /// <summary>
    /// Returns the same view each time a video is reselected, so a trailer view is built at most
    /// once per media entry for the page's lifetime.
    /// </summary>
    private object? PlayerFor(ShowcaseMedia video)
    {
        if (!_players.TryGetValue(video, out var player))
        {
            // _player is not null here, because the only caller, Trailer, has already checked
            // CanPlayTrailer.
            _players[video] = player = _player!.CreateTrailerView(Game, video);
        }
        return player;
    }

    private readonly Dictionary<ShowcaseMedia, object?> _players = [];

    /// <summary>
    /// A video with no thumbnail falls back to the game's header image as its poster.
    /// </summary>
    public Bitmap? PosterImage => IsVideoSelected ? Selected!.Thumbnail ?? HeaderImage : null;

    /// <summary>What to show where the player cannot play the video (no WebView2 / non-Windows).</summary>
    public string? TrailerNote => IsVideoSelected && _player is null
        ? "Video playback needs the Microsoft Edge WebView2 Runtime on Windows (other platforms: later milestone)."
        : null;
    public Bitmap? SelectedImage => IsImageSelected ? Selected!.FullImage : null;

    // ---- gallery navigation -------------------------------------------

    [RelayCommand]
    public void Next() => Step(+1, imagesOnly: false);

    [RelayCommand]
    public void Previous() => Step(-1, imagesOnly: false);

    [RelayCommand]
    private void Select(MediaItemViewModel item) => Selected = item;

    /// <summary>
    /// Moves delta steps from the current item, wrapping at both ends; with imagesOnly it skips
    /// videos.
    /// </summary>
    private void Step(int delta, bool imagesOnly)
    {
        if (Media.Count == 0) return;
        // With no selection, the count starts from index 0.
        var current = Selected?.Index ?? 0;
        for (var tries = 1; tries <= Media.Count; tries++)
        {
            // Adding Count before the second modulo keeps the index non-negative, since C# % keeps
            // the sign of the left operand: with 4 items, current 0 and delta -1, (-1 % 4 + 4) % 4
            // = 3, the last item.
            var next = Media[((current + delta * tries) % Media.Count + Media.Count) % Media.Count];
            // If every item is a video, all Count tries are skipped and Selected stays unchanged;
            // the last try lands back on the current item.
            if (imagesOnly && next.Media.IsVideo) continue;
            Selected = next;
            return;
        }
    }

    // ---- lightbox -------------------------------------------------------

    [ObservableProperty] public partial bool IsLightboxOpen { get; set; }

    [RelayCommand]
    public void OpenLightbox()
    {
        // Does nothing when a video, or nothing, is selected.
        if (IsImageSelected) IsLightboxOpen = true;
    }

    [RelayCommand]
    public void CloseLightbox() => IsLightboxOpen = false;

    [RelayCommand]
    public void LightboxNext() => Step(+1, imagesOnly: true);

    [RelayCommand]
    public void LightboxPrevious() => Step(-1, imagesOnly: true);

    // ---- store actions ---------------------------------------------------

    /// <summary>The purchase label: the release note where there is one.</summary>
    public string PurchaseLabel =>
        !string.IsNullOrEmpty(Game.ReleaseNote) ? Game.ReleaseNote! : "Not for sale yet";

    [RelayCommand]
    private void Back() => _back();

    partial void OnSelectedChanged(MediaItemViewModel? oldValue, MediaItemViewModel? newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;

        // Closes the lightbox when the new selection is a video or null (null counts as true
        // through ?? true), because the lightbox shows only images.
        if (IsLightboxOpen && (newValue?.Media.IsVideo ?? true)) IsLightboxOpen = false;
    }
}

/// <summary>One screenshot/trailer thumbnail on the gallery strip.</summary>
public sealed partial class MediaItemViewModel : ObservableObject
{
    /// <summary>
    /// Passed to ImageLoader.Load for thumbnails only; full images load without it.
    /// </summary>
    private const int TileDecodeWidth = 320;

    private readonly GameDetailViewModel _owner;
    private readonly ShowcaseGame _game;
    private readonly int _count;
    private Bitmap? _full;
    private bool _fullLoaded;

    [ObservableProperty] public partial bool IsSelected { get; set; }

    public MediaItemViewModel(GameDetailViewModel owner, ShowcaseGame game, ShowcaseMedia media, int index, int count)
    {
        _owner = owner;
        _game = game;
        _count = count;
        Media = media;
        Index = index;
        // The thumbnail source is chosen in order: the explicit thumbnail, then a video's poster,
        // or for a screenshot its own file.
        Thumbnail = ImageLoader.Load(game.PathOf(media.Thumbnail ?? (media.IsVideo ? media.Poster ?? "" : media.File)), TileDecodeWidth);
    }

    public ShowcaseMedia Media { get; }
    public int Index { get; }
    public bool IsVideo => Media.IsVideo;
    /// <summary>
    /// Without a caption, the second video of five reads "Video 2 of 5".
    /// </summary>
    public string Caption => string.IsNullOrEmpty(Media.Caption)
        ? $"{(IsVideo ? "Video" : "Screenshot")} {Index + 1} of {_count}"
        : Media.Caption!;

    public Bitmap? Thumbnail { get; }

    /// <summary>The full-size image, decoded once, when it is first asked for.</summary>
    public Bitmap? FullImage
    {
        get
        {
            // A separate flag is used so that a null result, from a video or a failed load, is not
            // loaded again on every read.
            if (!_fullLoaded)
            {
                _full = IsVideo ? null : ImageLoader.Load(_game.PathOf(Media.File));
                _fullLoaded = true;
            }
            return _full;
        }
    }

    [RelayCommand]
    private void Select() => _owner.Selected = this;
}

/// <summary>
/// One label/value row in the facts list.
/// </summary>
public sealed record GameFact(string Label, string Value);
