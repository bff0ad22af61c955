/*
 * Builds in code the two row layouts that the friends view's lists show, one for a friend and one
 * for a pending request. Each call creates a new control tree whose text, visibility and command
 * come from bindings to the row's data context, so one template serves every item. The friend
 * row lays out avatar, details and badge across a grid. The request row pairs a name with a
 * Cancel button that calls a command on the enclosing list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

#nullable disable
namespace TaltaTia.Desktop.Views;

public partial class FriendsView : UserControl
{
    private partial class TemplateBuilder
    {
        // Row template for a single friend.
        public static Control BuildFriendRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,10,*,Auto"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            var avatar = new Panel { Width = 36, Height = 36 };
            grid.Children.Add(avatar);

            // A radius of 18 is half the 36-pixel avatar, so the background is drawn as a circle.
            var circle = new Border { CornerRadius = new CornerRadius(18, 18, 18, 18) };
            avatar.Children.Add(circle);
            // The brush comes from a resource lookup that is observed, so it follows later changes
            // to that resource.
            circle.Bind(Border.BackgroundProperty, circle.GetResourceObservable("ActiveNavBrush"));

            var initials = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(Colors.White)
            };
            initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
            circle.Child = initials;

            var onlineDot = new Ellipse
            {
                Width = 10,
                Height = 10,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            onlineDot.Classes.Add("dot");
            onlineDot.Classes.Add("ok");
            onlineDot.Bind(Visual.IsVisibleProperty, new Binding("IsOnline"));
            // Added after the circle, so the dot is drawn on top of it at the avatar's
            // bottom-right corner.
            avatar.Children.Add(onlineDot);

            var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(details, 2);
            grid.Children.Add(details);

            var name = new TextBlock { FontWeight = FontWeight.SemiBold };
            name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            details.Children.Add(name);

            var status = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            status.Classes.Add("muted");
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            details.Children.Add(status);

            var badge = new Border { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(badge, 3);
            badge.Classes.Add("badge");
            // The whole badge, count included, is hidden while HasUnread is false; the count
            // itself is not checked here.
            badge.Bind(Visual.IsVisibleProperty, new Binding("HasUnread"));
            grid.Children.Add(badge);

            var unreadCount = new TextBlock { FontSize = 11 };
            unreadCount.Bind(TextBlock.TextProperty, new Binding("Unread"));
            badge.Child = unreadCount;

            return grid;
        }

        // Row template for a pending friend request.
        public static Control BuildOutgoingRequestRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 3, 0, 3)
            };

            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            grid.Children.Add(name);

            var cancel = new Button { Content = "Cancel" };
            Grid.SetColumn(cancel, 1);
            cancel.Classes.Add("ghost");
            // The row's data context is the request item, so the command is read from the data
            // context of the nearest ItemsControl ancestor instead.
            cancel.Bind(Button.CommandProperty, new Binding("DataContext.DeclineCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A binding with no path passes the row's own item, telling the command which request
            // to cancel.
            cancel.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(cancel);

            return grid;
        }
    }
}
