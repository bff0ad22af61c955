/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace TaltaTia.Desktop.Views;

public partial class CommunityView : UserControl
{
    public CommunityView()
    {
        InitializeComponent(true);
    }
}
