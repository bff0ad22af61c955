/*
 * Code-behind for the store page; the markup's bindings carry all behavior.
 */
using Avalonia.Controls;

namespace TaltaTia.Desktop.Views;

public partial class StoreView : UserControl
{
    public StoreView()
    {
        // Builds the markup tree; named controls exist only after this call.
        InitializeComponent();
    }
}
