/*
 * Builds the game list's item template: each entry is a small vertical panel whose two text lines
 * are bound to the item's title and status, not copied from it.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Messaging;
using TaltaTia.Desktop.ViewModels;
using Avalonia.Layout;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using System.Text.Json;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace TaltaTia.Desktop.Views
{
    public partial class DeveloperStudioView : UserControl
    {
        // Item template for a developer's game: name above a muted, wrapping detail line.
        private static FuncDataTemplate<DeveloperGameItem> CreateGameItemTemplate()
        {
            // The lambda runs once per generated container and never reads its item argument, so
            // both texts follow whatever DataContext the list assigns.
            return new FuncDataTemplate<DeveloperGameItem>((item, _) =>
            {
                var panel = new StackPanel
                {
                    Margin = new Thickness(4, 6, 4, 6),
                    Spacing = 2
                };

                var nameText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold
                };
                // Using nameof keeps the binding path in step if the property is renamed.
                nameText.Bind(TextBlock.TextProperty, new Binding(nameof(DeveloperGameItem.Title)));
                panel.Children.Add(nameText);

                var detailText = new TextBlock
                {
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap
                };
                // The class only tags the text; its look comes from any style selecting "muted".
                detailText.Classes.Add("muted");
                detailText.Bind(TextBlock.TextProperty, new Binding(nameof(DeveloperGameItem.Status)));
                panel.Children.Add(detailText);

                return panel;
            });
        }
    }
}
