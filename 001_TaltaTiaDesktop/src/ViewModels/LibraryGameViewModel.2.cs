/*
 * Drives one game card: the primary button installs when the game is missing or outdated, Update
 * and Repair both start the same install without awaiting it, and uninstall takes two steps,
 * asking first and then removing through the library and reloading through the refresh callback.
 */
using Avalonia.Media;
using TaltaTia.Catalog;
using TaltaTia.Community;
using TaltaTia.Contracts;
using TaltaTia.Downloads;
using TaltaTia.Games;
using TaltaTia.Library;
using TaltaTia.Updates;
using TaltaTia.Versions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Application = Avalonia.Application;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>
/// One game card in the My Games arcade. The library decides what the card may
/// do — play or install, update, or remove — so the empty cases (nothing
/// installed, nothing on OTA yet, corrupt blob) are states of this model rather
/// than buttons that pretend to work.
/// </summary>
public sealed partial class LibraryGameViewModel : ObservableObject
{
    [ObservableProperty]
    public partial bool IsConfirmingUninstall { get; set; }

    [ObservableProperty]
    public partial bool IsRunning { get; set; }

    [RelayCommand]
    private async Task PrimaryAsync()
    {
        // Any other state falls through with no action here, so the primary button does nothing
        // for it.
        switch (_state)
        {
            case LocalState.NotInstalled:
                await InstallAsync();
                break;
            case LocalState.HasUpdate:
                await InstallAsync();
                break;
        }
    }

    [RelayCommand(CanExecute = nameof(ShowUpdate))]
    private void Update() => _ = InstallAsync();

    [RelayCommand(CanExecute = nameof(ShowUninstall))]
    private void Repair() => _ = InstallAsync();

    [RelayCommand]
    private void AskUninstall() => IsConfirmingUninstall = true;

    [RelayCommand]
    private void KeepInstalled() => IsConfirmingUninstall = false;

    [RelayCommand]
    private async void ConfirmUninstall()
    {
        // The confirmation is closed before removal starts, so it is gone even if removal or
        // refresh throws.
        IsConfirmingUninstall = false;
        await _library.RemoveAsync(_identity);
        await _refresh();
    }
}
