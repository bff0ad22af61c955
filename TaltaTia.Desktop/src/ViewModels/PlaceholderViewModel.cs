using Avalonia.Media;

namespace TaltaTia.Desktop.ViewModels;

public sealed class PlaceholderViewModel(Geometry icon, string title, string milestone, string description) : ViewModelBase
{
    public Geometry Icon { get; } = icon;
    public string Title { get; } = title;
    public string Milestone { get; } = milestone;
    public string Description { get; } = description;
}
