/*
 * Fills the library screen from two sources in turn: the games store first, whose entries become
 * Games, then the other launchers, whose games are wrapped as External cards; HasExternal and
 * IsEmpty are then derived from the two counts.
 */
using System.Collections.ObjectModel;
using TaltaTia.Contracts;
using TaltaTia.Games;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

public sealed partial class LibraryViewModel : ObservableObject
{
    [ObservableProperty]
    public partial string Notice { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Message { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool HasExternal { get; set; }

    [ObservableProperty]
    public partial bool IsEmpty { get; set; }

    public ObservableCollection<LibraryGameViewModel> Games { get; } = new();

    public ObservableCollection<ExternalGameViewModel> External { get; } = new();

    [RelayCommand]
    private async Task LoadAsync()
    {
        var entries = await _store.ListAsync();

        Games.Clear();
        foreach (var entry in entries)
        {
            Games.Add(entry);
        }

        var games = await _launcher.ListAsync();
        HasExternal = games.Length > 0;
        External.Clear();
        foreach (var game in games)
        {
            External.Add(new ExternalGameViewModel(game));
        }

        // True only when both lists came back empty; with no store entries but two external games
        // it stays false, and HasExternal is true.
        IsEmpty = Games.Count == 0 && games.Length == 0;
    }
}
