/*
 * Code-behind for the browser panel, whose layout and bindings come from its markup.
 */
using Avalonia.Controls;

namespace TaltaTia.Desktop.Views;

public partial class BrowserView : UserControl
{
    public BrowserView()
    {
        // Loads that markup; named controls are unset until this runs.
        InitializeComponent();
    }
}
