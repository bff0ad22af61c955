/*
 * Shows a page view model with its view: TaltaTia.Desktop.ViewModels.XxxViewModel is drawn by
 * TaltaTia.Desktop.Views.XxxView. A page without a view says so instead of drawing nothing.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Desktop;

public sealed class ViewLocator : IDataTemplate
{
    /// <summary>The view type for a view model type, or null when there is none.</summary>
    public static Type? ViewTypeFor(Type viewModel) =>
        typeof(ViewLocator).Assembly.GetType(viewModel.FullName!.Replace("ViewModel", "View", StringComparison.Ordinal));

    public Control? Build(object? data)
    {
        if (data is null) return null;
        return ViewTypeFor(data.GetType()) is { } type
            ? (Control)Activator.CreateInstance(type)!
            : new TextBlock { Text = "No view for " + data.GetType().Name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
