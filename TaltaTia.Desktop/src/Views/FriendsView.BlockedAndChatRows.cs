/*
 * Builds two list item templates in code for a friends screen: a row for a blocked player with an
 * unblock button, and a chat line drawn as a bubble. Each builder returns a new control tree, and
 * its bindings resolve against the item in that row's data context. The blocked-player row reads
 * DisplayName, and the chat line reads Text, Time and Mine. The unblock button gets its
 * command from the enclosing list rather than from the item. The chat template always builds both
 * bubbles and lets Mine decide which one is shown.
 */
#pragma warning disable 1591

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TaltaTia.Desktop.Views
{
    public partial class FriendsView : UserControl
    {

        private partial class TemplateBuilder
        {
            public static Control BuildBlockedPlayerRow()
            {
                // The star column takes the width left over for the name, and the auto column
                // sizes to fit the button, which keeps the button at the right edge.
                var grid = new Grid
                {
                    Margin = new Thickness(0, 3, 0, 3),
                    ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(1, GridUnitType.Star), new ColumnDefinition(0, GridUnitType.Auto) }
                };

                var playerNameText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                playerNameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                grid.Children.Add(playerNameText);

                var unblockButton = new Button
                {
                    Classes = { "ghost" },
                    Content = "Unblock"
                };
                Grid.SetColumn(unblockButton, 1);
                // The row's DataContext is the blocked player, so the command is looked up on the
                // DataContext of the nearest ItemsControl ancestor instead.
                unblockButton.Bind(Button.CommandProperty, new Binding("DataContext.UnblockCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                });
                // A binding with no path passes the whole item, the blocked player, as the command
                // parameter.
                unblockButton.Bind(Button.CommandParameterProperty, new Binding());
                grid.Children.Add(unblockButton);

                return grid;
            }

            public static Control BuildChatLine()
            {
                // A plain Panel places both bubbles in the same space, and each bubble's alignment
                // pushes it to the right or the left.
                var panel = new Panel
                {
                    Margin = new Thickness(0, 4, 0, 4)
                };

                // MaxWidth of 520 caps the bubble's width, so long text wraps inside it instead of
                // widening it.
                var userBubble = new Border
                {
                    Classes = { "bubble", "user" },
                    HorizontalAlignment = HorizontalAlignment.Right,
                    MaxWidth = 520
                };
                // The other bubble binds to the negation of Mine, so for any true or false value
                // exactly one bubble is visible.
                userBubble.Bind(Visual.IsVisibleProperty, new Binding("Mine"));
                panel.Children.Add(userBubble);

                var userStack = new StackPanel();
                userBubble.Child = userStack;

                var userText = new SelectableTextBlock
                {
                    TextWrapping = TextWrapping.Wrap
                };
                userText.Bind(TextBlock.TextProperty, new Binding("Text"));
                userStack.Children.Add(userText);

                var userTimestamp = new TextBlock
                {
                    Classes = { "muted" },
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                userTimestamp.Bind(TextBlock.TextProperty, new Binding("Time"));
                userStack.Children.Add(userTimestamp);

                var otherBubble = new Border
                {
                    Classes = { "bubble" },
                    HorizontalAlignment = HorizontalAlignment.Left,
                    MaxWidth = 520
                };
                otherBubble.Bind(Visual.IsVisibleProperty, new Binding("!Mine"));
                panel.Children.Add(otherBubble);

                var otherStack = new StackPanel();
                otherBubble.Child = otherStack;

                var otherText = new SelectableTextBlock
                {
                    TextWrapping = TextWrapping.Wrap
                };
                otherText.Bind(TextBlock.TextProperty, new Binding("Text"));
                otherStack.Children.Add(otherText);

                // No alignment is set here, so this timestamp sits at the left, unlike the
                // right-aligned timestamp in the user's bubble.
                var otherTimestamp = new TextBlock
                {
                    Classes = { "muted" },
                    FontSize = 11
                };
                otherTimestamp.Bind(TextBlock.TextProperty, new Binding("Time"));
                otherStack.Children.Add(otherTimestamp);

                return panel;
            }
        }
    }
}

#pragma warning restore 1591
