/*
 * Builds each hub tile in code as a full-width button wrapping a padded card whose two-column grid
 * holds the bold title and a muted detail. Clicking the tile sends its hub to the open command of
 * the enclosing list's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TaltaTia.Contracts;

namespace TaltaTia.Desktop.Views;

public partial class CommunityView : UserControl
{
    /// <summary>
    /// Both lambda arguments are ignored, so the template never reads the item. Every tile binds to
    /// the DataContext that the list assigns to it.
    /// </summary>
    public static readonly FuncDataTemplate<HubSummaryDto> HubTileTemplate =
        new FuncDataTemplate<HubSummaryDto>((_, _) => BuildHubTile());

    public CommunityView()
    {
        InitializeComponent();
        NetOverride.AttachIfDev(this);
    }

    private static Control BuildHubTile()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 8),
        };
        button.Classes.Add("tile");
        // The tile's own DataContext is the hub, so the binding walks up to the nearest
        // ItemsControl and reads its DataContext instead. With no such ancestor, the command stays
        // unset.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenHubCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        });
        // A path-less binding passes the whole hub as the parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var card = new Border
        {
            Padding = new Thickness(16, 12, 16, 12),
        };
        card.Classes.Add("card");
        button.Content = card;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        card.Child = grid;

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(title);

        var detail = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Column 1 is Auto-sized, so the detail takes only its natural width and the title fills
        // the rest.
        Grid.SetColumn(detail, 1);
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        grid.Children.Add(detail);

        return button;
    }
}
