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
    /// <summary>True on the first entry of each section, which shows the section's heading above it.</summary>
    public bool ShowHeader { get; init; }
}
