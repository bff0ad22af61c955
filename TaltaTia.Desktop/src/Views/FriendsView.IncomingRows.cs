/*
 * Builds the rows for the game-invite and friend-request lists in code, as two static data
 * templates that an items control applies to each item. Each row is a four-column grid with a text
 * stack on the left and two buttons on the right. The buttons bind to commands on the enclosing
 * list's view model and pass their own item as the parameter, so one shared command serves every
 * row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Converters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Desktop.Views;

public partial class FriendsView : UserControl
{
    /// <summary>
    /// Static, so each template is built once. FuncDataTemplate calls the builder for each item and
    /// matches only items of that view-model type.
    /// </summary>
    private static readonly IDataTemplate GameInviteTemplate =
        new FuncDataTemplate<GameInviteItemViewModel>((_, scope) => BuildGameInviteRow(scope));

    private static readonly IDataTemplate FriendRequestTemplate =
        new FuncDataTemplate<FriendRequestItemViewModel>((_, scope) => BuildFriendRequestRow(scope));

    private static Grid CreateRowGrid()
    {
        // The text takes the leftover width in column 0, which is the default column. Each button
        // sizes to its content, and the fixed 6-pixel column spaces the two buttons apart.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,6,Auto"),
            Margin = new Thickness(0, 4, 0, 4)
        };
    }

    private static Binding ParentCommandBinding(string commandName)
    {
        // The path is resolved on the nearest ItemsControl ancestor rather than on the row, so the
        // row must sit inside an ItemsControl whose DataContext exposes the named command.
        return new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }

    private static Control BuildGameInviteRow(INameScope scope)
    {
        var grid = CreateRowGrid();

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        // Plain paths like this resolve against the row's DataContext, which is the item view
        // model.
        title.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.Children.Add(title);

        var detail = new TextBlock { FontSize = 12 };
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("When"));
        text.Children.Add(detail);
        grid.Children.Add(text);

        var join = new Button { Name = "JoinInvite", Content = "Join" };
        Grid.SetColumn(join, 1);
        join.Classes.Add("accent");
        join.Bind(Button.CommandProperty, ParentCommandBinding("JoinInviteCommand"));
        // A path-less Binding yields the DataContext itself, so the command receives this invite
        // item.
        join.Bind(Button.CommandParameterProperty, new Binding());
        // The scope may be null, hence the null-conditional call. When registered, the button can
        // be found by name within this template instance.
        scope?.Register("JoinInvite", join);
        grid.Children.Add(join);

        var decline = new Button { Name = "DeclineInvite", Content = "Decline" };
        Grid.SetColumn(decline, 3);
        decline.Bind(Button.CommandProperty, ParentCommandBinding("DeclineInviteCommand"));
        decline.Bind(Button.CommandParameterProperty, new Binding());
        scope?.Register("DeclineInvite", decline);
        grid.Children.Add(decline);

        return grid;
    }

    private static Control BuildFriendRequestRow(INameScope scope)
    {
        var grid = CreateRowGrid();

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        text.Children.Add(name);

        var detail = new TextBlock { FontSize = 12 };
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("When"));
        text.Children.Add(detail);
        grid.Children.Add(text);

        // Unlike the invite buttons, these buttons get no Name and are not registered in the
        // scope.
        var accept = new Button { Content = "Accept" };
        Grid.SetColumn(accept, 1);
        accept.Classes.Add("accent");
        accept.Bind(Button.CommandProperty, ParentCommandBinding("AcceptCommand"));
        accept.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(accept);

        var decline = new Button { Content = "Decline" };
        Grid.SetColumn(decline, 3);
        decline.Bind(Button.CommandProperty, ParentCommandBinding("DeclineCommand"));
        decline.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(decline);

        return grid;
    }
}
