/*
 * Routes taps on the sidebar navigation list to the window's view model, so tapping a row opens
 * its page even when that row is already selected.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Desktop.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            NavList.AddHandler(InputElement.TappedEvent, delegate(object? _, TappedEventArgs e)
            {
                // Taps outside a NavItem row, or made while the DataContext is not a
                // MainViewModel, are ignored.
                if (e.Source is Control { DataContext: NavItem navItem } && DataContext is MainViewModel mainViewModel)
                {
                    mainViewModel.Go(navItem.Page);
                }
            }, RoutingStrategies.Bubble, true);
        }
    }
}
