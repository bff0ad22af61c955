/*
 * Sends the side rail's profile button to the Settings section and, when a settings model exists,
 * asks the account view to show the profile and scroll to it once loaded; the file also holds the
 * account initial and name for the rail.
 */
using Avalonia;
using Avalonia.Media;
using TaltaTia.Account;
using TaltaTia.Catalog;
using TaltaTia.Community;
using TaltaTia.Contracts;
using TaltaTia.Library;
using TaltaTia.Naia;
using TaltaTia.Patching;
using TaltaTia.Updates;
using TaltaTia.Versions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

public sealed partial class MainViewModel
{
    [RelayCommand]
    private void OpenProfile()
    {
        // The whole profile surface lives in Settings. The avatar in the rail
        // has no view of its own to show, so it goes to the right place; the
        // account view then scrolls the profile into place on arrival.
        Selected = Sections.FirstOrDefault(item => item.Id == NavId.Settings);

        // When there is no settings model, only the section changes.
        if (SettingsViewModel is not null)
        {
            SettingsViewModel.Account.ShowProfile = true;
            SettingsViewModel.Account.ScrollWhenLoaded();
        }
    }

    [ObservableProperty]
    public partial string AccountInitial { get; set; } = "B";

    [ObservableProperty]
    public partial string AccountName { get; set; } = "TaltaTia";
}
