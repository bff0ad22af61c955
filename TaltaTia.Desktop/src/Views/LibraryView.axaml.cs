/*
 * Code-behind for the library page that only builds the controls declared in its markup.
 */
using Avalonia.Controls;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Desktop.Views;

public partial class LibraryView : UserControl
{
    public LibraryView()
    {
        InitializeComponent();
    }
}
