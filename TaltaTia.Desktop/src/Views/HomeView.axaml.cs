/*
 * Code-behind that only loads the home screen markup, since every action runs through bindings.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Desktop.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        // Builds the controls declared in the paired markup.
        InitializeComponent();
    }
}
