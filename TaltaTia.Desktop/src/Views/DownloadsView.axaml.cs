/*
 * Code-behind that only loads the markup; the job list, buttons and empty message all come from
 * data bindings.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Desktop.Views;

public partial class DownloadsView : UserControl
{
    public DownloadsView() => InitializeComponent();
}
