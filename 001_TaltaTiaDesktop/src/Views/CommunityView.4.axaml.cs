/*
 * Code-behind for the view; it only loads the XAML, whose compiled bindings expect a
 * CommunityViewModel as DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TaltaTia.Contracts;
using TaltaTia.Desktop.ViewModels;
using Microsoft.Web.WebView2.Core;
using System.Net.Http.Json;
using System.Text.Json;

namespace TaltaTia.Desktop.Views;

public partial class CommunityView : UserControl
{
    public CommunityView()
    {
        // Loads the markup; the controls and bindings don't exist until this runs.
        InitializeComponent();
    }
}
