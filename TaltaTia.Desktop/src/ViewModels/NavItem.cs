/*
 * Record for a navigation entry that ties a shell section and title to its icon and the page view
 * model it shows.
 */
using TaltaTia.Contracts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

public sealed record NavItem(string Section, string Title, Avalonia.Media.Geometry Icon, ViewModelBase Page)
{
    /// <summary>Items that open a full-screen peer surface over the titlebar chrome (the sign-in window, the game shell) render no
    /// section header or active-route state — it would contradict the view they replace.</summary>
    public bool ShowHeader { get; init; }
}
