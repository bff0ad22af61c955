/*
 * Builds the layout, then sends double-taps and Enter presses anywhere in the view to the view
 * model's ActivateSelected.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Desktop.Views;

public partial class CommunityView : UserControl
{
    public CommunityView()
    {
        InitializeComponent();
        NetOverride.AttachIfDev(this);
        AddHandler(Avalonia.Input.InputElement.DoubleTappedEvent,
            Activate, RoutingStrategies.Bubble);
        // Tunnel routing sees Enter before child controls do, and leaves it unhandled.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter) Activate(this, e);
        }, RoutingStrategies.Tunnel);
    }

    private void Activate(object? sender, RoutedEventArgs e)
    {
        // Does nothing until the DataContext is a CommunityViewModel.
        if (DataContext is CommunityViewModel vm) vm.ActivateSelected();
    }
}
