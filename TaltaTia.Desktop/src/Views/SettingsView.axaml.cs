/*
 * Code-behind for the settings control; it only loads its markup.
 */
using Avalonia.Controls;

using Avalonia.Markup.Xaml;



namespace TaltaTia.Desktop.Views;



public partial class SettingsView : UserControl

{

    public SettingsView()

    {

        // Builds the controls declared in the matching XAML before any bindings apply.
        InitializeComponent();

    }

}
