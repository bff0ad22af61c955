/*
 * Passes the protocol typed into a text box to the account settings RegisterProtocolCommand, both
 * when the box loses focus and when Enter is pressed; a blank box sends null and any other text is
 * trimmed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using PellaRo.Platform.Windows;

namespace TaltaTia.Desktop.Views;

public partial class LauncherSetupPane : UserControl
{
    public LauncherSetupPane()
    {
        InitializeComponent();
    }

    private void OnProtocolLostFocus(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.AccountSettingsViewModel vm)
        {
            return;
        }

        var text = (sender as TextBox)?.Text;
        _ = vm.RegisterProtocolCommand.ExecuteAsync(
            string.IsNullOrWhiteSpace(text) ? null : text.Trim());
    }

    private void OnProtocolKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not ViewModels.AccountSettingsViewModel vm)
        {
            return;
        }

        // Marks Enter as handled so the key press goes no further up the control tree.
        e.Handled = true;
        var text = (sender as TextBox)?.Text;
        _ = vm.RegisterProtocolCommand.ExecuteAsync(
            string.IsNullOrWhiteSpace(text) ? null : text.Trim());
    }
}
