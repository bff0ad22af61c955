/*
 * Code-behind for the Hit List page; the constructor only loads the paired XAML markup.
 */
using Avalonia.Controls;

namespace TaltaTia.Desktop.Views;

public partial class HitListView : UserControl
{
    public HitListView() => InitializeComponent();
}
