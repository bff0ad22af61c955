/*
 * Builds each post card in code, not markup, as a data template whose controls all bind to one
 * post view model. Badge, FormPanel and ActionButton put together the repeated pieces. Every
 * button takes its command through HubCommand, which reads it from the DataContext of the nearest
 * ItemsControl ancestor, and passes the post itself as the parameter. The post's boolean
 * properties drive which badges, forms and actions are visible, so the template keeps no state of
 * its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using TaltaTia.Contracts;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Desktop.Views;

// Card for one post of the hub feed: a header with author, badges and time,
// the post text, inline forms for editing, reporting and banning, and a row of
// actions. Every action runs a command of the hub view model with the post as
// its parameter.
public partial class CommunityView : UserControl
{
    /// <summary>
    /// The factory ignores both of its arguments and builds a new card on every call, so no control
    /// tree is shared between items. A card reaches its post only through the DataContext it
    /// inherits.
    /// </summary>
    private static readonly FuncDataTemplate<PostItemViewModel> PostCardTemplate =
        new((_, _) => BuildPostCard());

    /// <summary>
    /// The controls go into one vertical StackPanel, so the order of the Children.Add calls is the
    /// on-screen order: header, text, the edit, report and ban forms, then the actions row.
    /// </summary>
    private static Control BuildPostCard()
    {
        var card = new Border
        {
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 10),
        };
        card.Classes.Add("card");

        var content = new StackPanel { Spacing = 6 };
        card.Child = content;

        // Header: author, role badge, removed badge, time.
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var author = new TextBlock();
        author.Bind(TextBlock.TextProperty, new Binding("Post.AuthorName"));
        author.FontWeight = FontWeight.SemiBold;
        header.Children.Add(author);

        var roleText = new TextBlock();
        roleText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        roleText.FontSize = 10;
        header.Children.Add(Badge("HasBadge", roleText));

        // The label is fixed text; only the badge's visibility is bound, to ShowRemovedTag.
        header.Children.Add(Badge("ShowRemovedTag", new TextBlock { Text = "REMOVED", FontSize = 10 }));

        var time = new TextBlock();
        time.Classes.Add("muted");
        time.FontSize = 12;
        time.Bind(TextBlock.TextProperty, new Binding("Meta"));
        time.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(time);

        content.Children.Add(header);

        // Post text, hidden while it is being edited.
        var body = new SelectableTextBlock();
        body.Bind(TextBlock.TextProperty, new Binding("Text"));
        body.TextWrapping = TextWrapping.Wrap;
        // The "!" prefix negates the bound value, and the edit form is shown on IsEditing, so the
        // post text and the edit box are never visible together.
        body.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
        content.Children.Add(body);

        // Edit form.
        var editBox = new TextBox();
        editBox.Bind(TextBox.TextProperty, new Binding("EditText"));
        editBox.AcceptsReturn = true;
        editBox.TextWrapping = TextWrapping.Wrap;
        editBox.MinHeight = 80;
        editBox.MaxLength = CommunityRules.MaxBody;
        content.Children.Add(FormPanel(
            "IsEditing",
            editBox,
            ActionButton("Save", "SaveEditCommand", "accent"),
            ActionButton("Cancel", "CancelEditCommand", null)));

        // Report form.
        var reportBox = new TextBox();
        reportBox.Bind(TextBox.TextProperty, new Binding("ReportReason"));
        reportBox.PlaceholderText = "What's wrong with it?";
        reportBox.MaxLength = CommunityRules.MaxReason;
        content.Children.Add(FormPanel(
            "IsReporting",
            reportBox,
            ActionButton("Send report", "SendReportCommand", null),
            ActionButton("Cancel", "CancelReportCommand", "ghost")));

        // Ban form.
        var banBox = new TextBox();
        banBox.Bind(TextBox.TextProperty, new Binding("BanReason"));
        banBox.PlaceholderText = "Why? (the reason is kept in the moderation log)";
        banBox.MaxLength = CommunityRules.MaxReason;
        content.Children.Add(FormPanel(
            "IsBanning",
            banBox,
            ActionButton("Ban from this hub", "BanAuthorCommand", null),
            ActionButton("Cancel", "CancelBanCommand", "ghost")));

        // Actions.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

        // Edit and Delete both bind to CanEdit, so they always appear or hide as a pair.
        var edit = ActionButton("Edit", "EditPostCommand", "ghost");
        edit.Bind(Visual.IsVisibleProperty, new Binding("CanEdit"));
        actions.Children.Add(edit);

        var delete = ActionButton("Delete", "DeletePostCommand", "ghost");
        delete.Bind(Visual.IsVisibleProperty, new Binding("CanEdit"));
        actions.Children.Add(delete);

        var report = ActionButton("Report", "StartReportCommand", "ghost");
        report.Bind(Visual.IsVisibleProperty, new Binding("CanReport"));
        actions.Children.Add(report);

        var moderate = new Button();
        moderate.Classes.Add("ghost");
        // The label comes from ModerateText, so one button serves both directions of the
        // toggle. It is built by hand because ActionButton only takes fixed text content.
        moderate.Bind(ContentControl.ContentProperty, new Binding("ModerateText"));
        moderate.Bind(Visual.IsVisibleProperty, new Binding("CanModerate"));
        moderate.Bind(Button.CommandProperty, HubCommand("ToggleRemovePostCommand"));
        // A Binding with no path yields the DataContext itself, so the command receives the post
        // view model.
        moderate.Bind(Button.CommandParameterProperty, new Binding());
        actions.Children.Add(moderate);

        var ban = ActionButton("Ban author", "StartBanCommand", "ghost");
        ban.Bind(Visual.IsVisibleProperty, new Binding("CanBan"));
        actions.Children.Add(ban);

        content.Children.Add(actions);

        return card;
    }

    /// <summary>
    /// The caller passes in the text block, so a badge can hold fixed or bound text. Only the
    /// Border's visibility is bound here, to the given path on the post.
    /// </summary>
    private static Border Badge(string isVisiblePath, TextBlock text)
    {
        var badge = new Border();
        badge.Classes.Add("badge");
        badge.Bind(Visual.IsVisibleProperty, new Binding(isVisiblePath));
        badge.Child = text;
        return badge;
    }

    /// <summary>
    /// Binding visibility on the outer panel hides the input and both buttons together when the
    /// path is false. The confirm button always comes first, then the cancel button.
    /// </summary>
    private static StackPanel FormPanel(string isVisiblePath, TextBox input, Button confirm, Button cancel)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Bind(Visual.IsVisibleProperty, new Binding(isVisiblePath));
        panel.Children.Add(input);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        buttons.Children.Add(confirm);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);

        return panel;
    }

    /// <summary>
    /// A null cssClass adds no class, so the button keeps its default style. For example, the edit
    /// form's Cancel gets no class, while Save gets "accent". The parameter binding has no path, so
    /// every command receives the post as its parameter.
    /// </summary>
    private static Button ActionButton(string content, string commandName, string? cssClass)
    {
        var button = new Button();
        if (cssClass != null)
            button.Classes.Add(cssClass);
        button.Content = content;
        button.Bind(Button.CommandProperty, HubCommand(commandName));
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    // Commands live on the hub view model, the DataContext of the feed's ItemsControl.
    private static Binding HubCommand(string commandName) =>
        new("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        };
}
