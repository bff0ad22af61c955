/*
 * View models for the developer studio's media, build and game rows. Media and build rows keep a
 * reference to the studio view model and pass their commands to it.
 */
using System.IO;
using Avalonia.Media.Imaging;
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>One listing image or video, with its caption and the controls for it.</summary>
public sealed partial class StudioMediaItem : ObservableObject
{
    private readonly DeveloperStudioViewModel _owner;
    private readonly Guid _gameId;
    private readonly string _slug;

    public StudioMediaItem(
        DeveloperStudioViewModel owner, Guid gameId, string slug, GameMediaDto dto)
    {
        _owner = owner;
        _gameId = gameId;
        _slug = slug;
        Dto = dto;
    }

    public GameMediaDto Dto { get; }

    /// <summary>
    /// Kinds are compared as exact, case-sensitive strings, so any kind other than "header" or
    /// "video" is labelled Screenshot.
    /// </summary>
    public bool IsVideo => Dto.Kind == "video";

    public string Label => Dto.Kind switch
    {
        "header" => "Header art",
        "video" => "Video",
        _ => "Screenshot",
    };

    /// <summary>
    /// For example, an empty caption with a Size of 2_500_000 gives "No caption · 2.4 MB".
    /// </summary>
    public string Detail => $"{(string.IsNullOrEmpty(Dto.Caption) ? "No caption" : Dto.Caption)} · {Format.Bytes(Dto.Size)}";

    public bool CanMove => Dto.Kind != "header";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasThumbnail))]
    public partial Bitmap? Thumbnail { get; set; }

    public bool HasThumbnail => Thumbnail is not null;

    /// <summary>
    /// Fetches the real bytes, passing along the sha256 the API published.
    /// Videos have no thumbnail.
    /// </summary>
    internal async Task LoadThumbnailAsync(StorePageCache cache)
    {
        // Videos skip the fetch entirely, so Thumbnail stays null and HasThumbnail stays false.
        if (IsVideo) return;
        try
        {
            // The published sha256 is passed along with the request, and the image is decoded at a
            // width of 240.
            var path = await cache.FetchAsync(_gameId, _slug, Dto.Id, Dto.Sha256, thumbnail: true);
            // Setting Thumbnail also raises a change for HasThumbnail, through the attribute on
            // the property.
            Thumbnail = ImageLoader.Load(path, decodeWidth: 240);
        }
        catch (Exception ex) when (ex is ApiException or IOException or HttpRequestException)
        {
            // No thumbnail isn't an error.
        }
    }

    [RelayCommand]
    private Task Remove() => _owner.RemoveMediaAsync(this);

    [RelayCommand]
    private Task MoveUp() => _owner.MoveMediaAsync(this, -1);

    [RelayCommand]
    private Task MoveDown() => _owner.MoveMediaAsync(this, +1);
}

/// <summary>One upload the game has — its state and what you/players can do with it.</summary>
public sealed partial class StudioBuildItem : ObservableObject
{
    private readonly DeveloperStudioViewModel _owner;

    public StudioBuildItem(DeveloperStudioViewModel owner, StudioBuildDto dto)
    {
        _owner = owner;
        Dto = dto;
    }

    public StudioBuildDto Dto { get; }

    public string Label => $"v{Dto.Version}";

    public string Detail =>
        $"{Dto.FileCount:N0} files · {Format.Bytes(Dto.TotalSize)} · " +
        $"uploaded {Dto.CreatedUtc.ToLocalTime():d MMM yyyy, HH:mm} · runs {Dto.Executable}";

    /// <summary>
    /// Live takes priority over published. A published build that isn't live shows an empty state,
    /// and an unpublished build reads "Upload not finished".
    /// </summary>
    public string State => Dto.IsLive ? "Live" : Dto.IsPublished ? "" : "Upload not finished";

    public bool IsLive => Dto.IsLive;

    /// <summary>
    /// Because IsConfirming also raises this property, the make-live action is hidden while its
    /// confirmation is showing.
    /// </summary>
    public bool CanMakeLive => Dto.IsPublished && !Dto.IsLive && !IsConfirming;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanMakeLive))]
    public partial bool IsConfirming { get; set; }

    [ObservableProperty] public partial bool IsWorking { get; set; }

    [RelayCommand] private void AskMakeLive() => IsConfirming = true;
    [RelayCommand] private void CancelMakeLive() => IsConfirming = false;

    [RelayCommand]
    private async Task ConfirmMakeLive()
    {
        IsWorking = true;
        // The finally block clears both flags whether MakeLiveAsync succeeds or throws, so the row
        // goes back to its normal controls. Any exception still propagates to the command.
        try { await _owner.MakeLiveAsync(this); }
        finally { IsWorking = false; IsConfirming = false; }
    }
}

public sealed class DeveloperGameItem(DeveloperGameDto dto)
{
    public DeveloperGameDto Dto { get; } = dto;

    public string Title => Dto.Title;

    public string Status
    {
        get
        {
            var listing = Dto.IsPublished ? "In the store" : "Draft";
            // For example, a paid game with PriceMinor 0 reads "Paid, no price set" instead of a
            // formatted zero price.
            var price = Dto.IsFree ? "Free"
                      : Dto.PriceMinor > 0 ? PriceRules.Format(Dto.PriceMinor, Dto.Currency)
                      : "Paid, no price set";
            var build = Dto.LiveVersion is { } v ? $"live build v{v}" : "no build yet";
            // A count of 0 adds nothing, 1 uses the singular, and 1500 gives " · on 1,500 Hit
            // Lists" with culture-specific grouping.
            var lists = Dto.HitListCount switch
            {
                0 => "",
                1 => " · on 1 Hit List",
                var n => $" · on {n:N0} Hit Lists",
            };
            return $"{listing} · {price} · {build}{lists}" +
                   (Dto.OnlineSignIn ? " · TaltaTia sign-in" : "");
        }
    }
}
