/*
 * Builds each hub tile in code as a full-width button wrapping a padded card whose two-column grid
 * holds the bold title and a muted detail. Clicking the tile sends its hub to the open command of
 * the enclosing list's data context. The hub's thread tiles, the moderators' report cards and the
 * ban rows are built the same way.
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
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(title);

        var detail = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Column 1 is Auto-sized, so the detail takes only its natural width and the title fills
        // the rest.
        Grid.SetColumn(detail, 1);
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("ThreadsText"));
        grid.Children.Add(detail);

        return button;
    }

    // A hub's thread: badges and title over the author, the reply count on the right. Clicking
    // opens the thread.
    private static Control BuildThreadItem()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 8),
        };
        button.Classes.Add("tile");
        button.Bind(Button.CommandProperty, HubCommand("OpenThreadCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());

        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        heading.Children.Add(Badge("Pinned", new TextBlock { Text = "PINNED", FontSize = 10 }));
        heading.Children.Add(Badge("Locked", new TextBlock { Text = "LOCKED", FontSize = 10 }));
        heading.Children.Add(Badge("Removed", new TextBlock { Text = "REMOVED", FontSize = 10 }));
        var title = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        heading.Children.Add(title);

        var author = new TextBlock { FontSize = 12 };
        author.Classes.Add("muted");
        author.Bind(TextBlock.TextProperty, new Binding("AuthorName") { StringFormat = "by {0}" });

        var replies = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(replies, 1);
        replies.Classes.Add("muted");
        replies.Bind(TextBlock.TextProperty, new Binding("RepliesText"));

        var card = new Border { Padding = new Thickness(16, 12, 16, 12) };
        card.Classes.Add("card");
        card.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { new StackPanel { Spacing = 2, Children = { heading, author } }, replies },
        };
        button.Content = card;
        return button;
    }

    // A reported post, for the hub's moderators: the thread, the post, the reason and who
    // reported it, with Open and Dismiss.
    private static Control BuildReportItem()
    {
        TextBlock Line(string path, string? format, bool muted)
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            if (muted)
            {
                text.Classes.Add("muted");
                text.FontSize = 12;
            }
            text.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
            return text;
        }

        var thread = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        thread.Bind(TextBlock.TextProperty, new Binding("ThreadTitle"));
        var content = Line("Content", null, false);
        content.MaxLines = 4;
        content.TextTrimming = TextTrimming.CharacterEllipsis;
        var reason = Line("Reason", "Reason: {0}", false);
        reason.Bind(TextBlock.ForegroundProperty, reason.GetResourceObservable("Warn"));

        var card = new Border { Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8) };
        card.Classes.Add("card");
        card.Child = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                thread,
                Line("AuthorName", "Post by {0}", true),
                content,
                reason,
                Line("ReporterName", "Reported by {0}", true),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        ActionButton("Open", "OpenReportCommand", null),
                        ActionButton("Dismiss", "DismissReportCommand", "ghost"),
                    },
                },
            },
        };
        return card;
    }

    // A player banned from the hub, with the reason and Unban.
    private static Control BuildBanItem()
    {
        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        var reason = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        reason.Classes.Add("muted");
        reason.Bind(TextBlock.TextProperty, new Binding("Reason"));

        var unban = ActionButton("Unban", "UnbanCommand", "ghost");
        unban.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(unban, 1);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 3, 0, 3),
            Children = { new StackPanel { Children = { name, reason } }, unban },
        };
    }
}
