/*
 * Code-behind for the profile screen whose copy handler takes the recovery codes from the view
 * model, puts them on the window's clipboard, then shows a confirmation message.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Desktop.Views;

public partial class ProfileView : UserControl {
    // Copies the recovery codes with the real clipboard API.
    private async void CopyCodes_Click(object? sender, RoutedEventArgs e) {
        // Returns without doing anything unless a ProfileViewModel with a Security object holds a
        // non-empty codes string.
        if (DataContext is not ProfileViewModel vm || vm.Security?.RecoveryCodesText is not { Length: > 0 } codes) {
            return;
        }

        // Null when the control isn't attached to a top-level, so nothing is copied.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null) {
            await clipboard.SetTextAsync(codes);
            // Runs only after the clipboard write has finished.
            vm.Security.Info = "Copied. Paste them somewhere safe, like a password manager.";
        }
    }
}
