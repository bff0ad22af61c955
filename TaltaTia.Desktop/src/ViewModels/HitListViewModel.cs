/*
 * Loads the signed-in player's Hit List from the API into row view models, then fetches each row's
 * header art in the background. Rows call back into the tab to open their game through the
 * injected openGame delegate or to remove it on the server. A generation counter ties each load
 * and its art fetch to the latest refresh, so an older response never overwrites newer rows or
 * messages.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>
/// The Hit List tab: everything this player put there, waiting for them.
/// Opens the game page or takes them off again.
/// </summary>
public sealed partial class HitListViewModel(AppServices services, Func<string, Task> openGame) : ViewModelBase
{
    public ObservableCollection<HitListItemViewModel> Items { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty), nameof(CountLabel))]
    public partial int Count { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial bool IsLoading { get; set; }

    [ObservableProperty] public partial string? Message { get; set; }

    public bool IsSignedIn => services.Api.IsSignedIn;
    public bool NeedsSignIn => !IsSignedIn;
    /// <summary>
    /// The empty state shows only when signed in, not loading, with no rows and no error message,
    /// so it never appears alongside the sign-in prompt or an error.
    /// </summary>
    public bool IsEmpty => IsSignedIn && !IsLoading && Count == 0 && Message is null;

    public string CountLabel => Count == 1 ? "1 game" : $"{Count} games";

    public override Task ActivateAsync() => LoadAsync();

    // Bumped by each load; a load that is no longer the latest drops its results.
    private int _generation;

    public async Task LoadAsync()
    {
        var generation = ++_generation;
        // Sign-in status is computed, not stored, so the view is told to re-read it on every load.
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(NeedsSignIn));
        OnPropertyChanged(nameof(IsEmpty));
        Message = null;
        // When signed out, rows are cleared and the load stops without an API call; IsLoading is
        // cleared here, as an older load that is still waiting no longer clears it.
        if (!services.Api.IsSignedIn) { Items.Clear(); Count = 0; IsLoading = false; return; }

        IsLoading = true;
        try
        {
            var items = await services.Api.GetHitListAsync();
            // A newer load started during the await, for example generation 3 returning after load
            // 4 began, so these results are discarded.
            if (generation != _generation) return;
            Items.Clear();
            foreach (var item in items) Items.Add(new HitListItemViewModel(this, item));
            Count = Items.Count;
            // Not awaited, so IsLoading drops as soon as the text rows are in. A copied list is
            // passed so later removals from Items don't disturb the loop.
            _ = LoadArtAsync(Items.ToList(), generation);
        }
        catch (ApiException e) when (generation == _generation)
        {
            Message = $"Couldn't load your Hit List. {e.Message}";
        }
        // Aged out under a newer refresh. Say nothing —
        // the newer one owns Message now, and writing here would stomp it.
        catch (ApiException) { }
        finally { if (generation == _generation) IsLoading = false; }
    }

    // Art fills in after the text: rows appear at once, each image when its header arrives.
    private async Task LoadArtAsync(List<HitListItemViewModel> items, int generation)
    {
        foreach (var item in items)
        {
            // A newer load has replaced the rows, so art for the old ones is skipped.
            if (generation != _generation) return;
            try
            {
                var path = await services.StorePages.HeaderAsync(item.Dto.Game);
                // A null header path leaves Image null and HasImage false.
                if (path is not null) item.Image = StoreViewModel.LoadImage(path);
            }
            catch (Exception e) when (e is ApiException or IOException or HttpRequestException) { }
        }
    }

    internal async Task OpenAsync(HitListItemViewModel item)
    {
        Message = null;
        try { await openGame(item.Dto.Game.Slug); }
        catch (ApiException e) { Message = $"Couldn't open {item.Title}: {e.Message}"; }
    }

    internal async Task RemoveAsync(HitListItemViewModel item)
    {
        Message = null;
        try
        {
            await services.Api.RemoveFromHitListAsync(item.Dto.Game.Id);
            // The row is removed locally only after the server call succeeds; on failure it stays
            // and Message explains why.
            Items.Remove(item);
            Count = Items.Count;
        }
        catch (ApiException e) { Message = $"Couldn't remove {item.Title}: {e.Message}"; }
    }
}

public sealed partial class HitListItemViewModel(HitListViewModel owner, HitListItemDto dto) : ObservableObject
{
    public HitListItemDto Dto { get; } = dto;
    public string Title => Dto.Game.Title;
    public string Pitch => Dto.Game.ShortDescription;
    public string By => Dto.Game.DeveloperName;
    /// <summary>
    /// Free takes precedence; a non-free game with PriceMinor of zero or less reads "Price not
    /// set".
    /// </summary>
    public string Price => Dto.Game.IsFree ? "Free"
        : Dto.Game.PriceMinor > 0 ? PriceRules.Format(Dto.Game.PriceMinor, Dto.Game.Currency)
        : "Price not set";
    public string Added => $"Added {Dto.AddedUtc.ToLocalTime():d MMM yyyy}";
    public string Initials => GameCardViewModel.InitialsOf(Title);
    public Avalonia.Media.IBrush Art => GameCardViewModel.ArtFor(Dto.Game.Slug);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasImage))] public partial Bitmap? Image { get; set; }
    public bool HasImage => Image is not null;

    [RelayCommand] private Task Open() => owner.OpenAsync(this);
    [RelayCommand] private Task Remove() => owner.RemoveAsync(this);
}
