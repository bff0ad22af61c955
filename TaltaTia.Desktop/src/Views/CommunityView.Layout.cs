/*
 * Builds the community screen in code; bound view-model flags choose which pane shows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TaltaTia.Contracts;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Desktop.Views;

public partial class CommunityView : UserControl
{
    /// <summary>
    /// Registers key controls in a new name scope so lookups by name work.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        var signInPanel = new Border
        {
            Classes = { "panel" },
            Width = 440,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(32),
            [!IsVisibleProperty] = new Binding("!IsSignedIn"),
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new Avalonia.Controls.Shapes.Path
                    {
                        Classes = { "icon", "violet" },
                        Data = Icons.Community,
                        Width = 40,
                        Height = 40,
                    },
                    new TextBlock
                    {
                        Classes = { "h1" },
                        Text = "Community",
                        HorizontalAlignment = HorizontalAlignment.Center,
                        FontSize = 24,
                    },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        Text = "Every game in the store has a discussion hub. Sign in to read and post.",
                    },
                    new Button
                    {
                        Classes = { "accent" },
                        Content = "Sign in",
                        HorizontalAlignment = HorizontalAlignment.Center,
                        [!Button.CommandProperty] = new Binding("OpenProfileCommand"),
                    },
                },
            },
        };

        var message = new TextBlock
        {
            Name = "CommunityMessage",
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("Message"),
            [!IsVisibleProperty] = new Binding("Message") { Converter = ObjectConverters.IsNotNull },
        };
        message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("Warn"));

        var hubSearch = new TextBox
        {
            Name = "HubSearch",
            PlaceholderText = "Find a game's community",
            [!TextBox.TextProperty] = new Binding("Search"),
        };
        hubSearch.KeyBindings.Add(new KeyBinding
        {
            Gesture = KeyGesture.Parse("Enter"),
            [!KeyBinding.CommandProperty] = new Binding("DataContext.LoadHubsCommand") { Source = hubSearch },
        });

        var hubList = new ItemsControl
        {
            Name = "HubList",
            [!ItemsControl.ItemsSourceProperty] = new Binding("Hubs"),
            ItemTemplate = HubTileTemplate,
        };

        var hubsView = new Grid
        {
            Name = "HubsView",
            [Grid.RowProperty] = 1,
            RowDefinitions = new RowDefinitions("Auto,12,*"),
            [!IsVisibleProperty] = new Binding("IsHubs"),
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,10,Auto"),
                    MaxWidth = 760,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Children =
                    {
                        new Border
                        {
                            Classes = { "pill" },
                            Child = hubSearch,
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 2,
                            Content = "Search",
                            [!Button.CommandProperty] = new Binding("LoadHubsCommand"),
                        },
                    },
                },
                new ScrollViewer
                {
                    [Grid.RowProperty] = 2,
                    Content = new StackPanel
                    {
                        Spacing = 8,
                        MaxWidth = 760,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Children =
                        {
                            new TextBlock
                            {
                                Classes = { "muted" },
                                Text = "No games found.",
                                [!IsVisibleProperty] = new Binding("NoHubs"),
                            },
                            hubList,
                        },
                    },
                },
            },
        };

        var hubTitle = new TextBlock
        {
            Name = "HubTitle",
            [Grid.ColumnProperty] = 2,
            Classes = { "h1" },
            [!TextBlock.TextProperty] = new Binding("HubTitle"),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var newThread = new Button
        {
            Name = "NewThread",
            [Grid.ColumnProperty] = 3,
            Classes = { "accent" },
            Content = "Start a discussion",
            [!Button.CommandProperty] = new Binding("StartThreadCommand"),
            [!IsVisibleProperty] = new Binding("CanPost"),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var newTitle = new TextBox
        {
            Name = "NewTitle",
            [!TextBox.TextProperty] = new Binding("NewTitle"),
            PlaceholderText = "Title",
            MaxLength = CommunityRules.MaxTitle,
        };

        var newBody = new TextBox
        {
            Name = "NewBody",
            [!TextBox.TextProperty] = new Binding("NewBody"),
            PlaceholderText = "What do you want to say?",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 120,
            MaxLength = CommunityRules.MaxBody,
        };

        var postThread = new Button
        {
            Name = "PostThread",
            Classes = { "accent" },
            Content = "Post",
            [!Button.CommandProperty] = new Binding("PostThreadCommand"),
            [!IsEnabledProperty] = new Binding("!IsBusy"),
        };

        var threadList = new ItemsControl
        {
            Name = "ThreadList",
            [!ItemsControl.ItemsSourceProperty] = new Binding("Threads"),
            ItemTemplate = new FuncDataTemplate<ThreadSummaryDto>((_, _) => BuildThreadItem()),
        };

        var reportsPanel = new Border
        {
            Name = "ReportsPanel",
            Classes = { "panel" },
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "eyebrow" },
                        Text = "REPORTS (YOU MODERATE THIS HUB)",
                    },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        Text = "Nothing reported.",
                        [!IsVisibleProperty] = new Binding("!HasReports"),
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Reports"),
                        ItemTemplate = new FuncDataTemplate<ReportDto>((_, _) => BuildReportItem()),
                    },
                },
            },
        };

        var hubView = new Grid
        {
            Name = "HubView",
            [Grid.RowProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("*,18,320"),
            [!IsVisibleProperty] = new Binding("IsHub"),
            Children =
            {
                new ScrollViewer
                {
                    Content = new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("Auto,12,*,Auto"),
                                Children =
                                {
                                    new Button
                                    {
                                        Classes = { "ghost" },
                                        Content = "‹ All communities",
                                        [!Button.CommandProperty] = new Binding("BackToHubsCommand"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                    hubTitle,
                                    newThread,
                                },
                            },
                            new TextBlock
                            {
                                Classes = { "muted" },
                                Text = "You can't post in this game's community.",
                                [!IsVisibleProperty] = new Binding("IsBanned"),
                            },
                            new Border
                            {
                                Classes = { "panel" },
                                [!IsVisibleProperty] = new Binding("IsComposing"),
                                Child = new StackPanel
                                {
                                    Spacing = 8,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            Classes = { "eyebrow" },
                                            Text = "NEW DISCUSSION",
                                        },
                                        newTitle,
                                        newBody,
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 10,
                                            Children =
                                            {
                                                postThread,
                                                new Button
                                                {
                                                    Content = "Cancel",
                                                    [!Button.CommandProperty] = new Binding("CancelThreadCommand"),
                                                },
                                            },
                                        },
                                    },
                                },
                            },
                            new TextBlock
                            {
                                Classes = { "muted" },
                                Text = "No discussions yet. Start the first one.",
                                [!IsVisibleProperty] = new Binding("NoThreads"),
                            },
                            threadList,
                        },
                    },
                },
                new ScrollViewer
                {
                    [Grid.ColumnProperty] = 2,
                    [!IsVisibleProperty] = new Binding("CanModerate"),
                    Content = new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            reportsPanel,
                            new Border
                            {
                                Classes = { "panel" },
                                [!IsVisibleProperty] = new Binding("HasBans"),
                                Child = new StackPanel
                                {
                                    Spacing = 6,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            Classes = { "eyebrow" },
                                            Text = "BANNED FROM THIS HUB",
                                        },
                                        new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("Bans"),
                                            ItemTemplate = new FuncDataTemplate<BanDto>((_, _) => BuildBanItem()),
                                        },
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };

        var lockThread = new Button
        {
            Name = "LockThread",
            [!ContentControl.ContentProperty] = new Binding("LockText"),
            [!Button.CommandProperty] = new Binding("ToggleLockCommand"),
        };

        var threadModeration = new StackPanel
        {
            Name = "ThreadModeration",
            [Grid.ColumnProperty] = 2,
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            [!IsVisibleProperty] = new Binding("ThreadCanModerate"),
            Children =
            {
                new Button
                {
                    [!ContentControl.ContentProperty] = new Binding("PinText"),
                    [!Button.CommandProperty] = new Binding("TogglePinCommand"),
                },
                lockThread,
                new Button
                {
                    [!ContentControl.ContentProperty] = new Binding("RemoveText"),
                    [!Button.CommandProperty] = new Binding("ToggleRemoveCommand"),
                },
            },
        };

        var threadTitle = new TextBlock
        {
            Name = "ThreadTitle",
            Classes = { "h1" },
            [!TextBlock.TextProperty] = new Binding("ThreadTitle"),
            TextWrapping = TextWrapping.Wrap,
        };

        var postList = new ItemsControl
        {
            Name = "PostList",
            [!ItemsControl.ItemsSourceProperty] = new Binding("Posts"),
            ItemTemplate = PostCardTemplate,
        };

        var replyText = new TextBox
        {
            Name = "ReplyText",
            [!TextBox.TextProperty] = new Binding("ReplyText"),
            PlaceholderText = "Write a reply",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 90,
            MaxLength = CommunityRules.MaxBody,
        };

        var postReply = new Button
        {
            Name = "PostReply",
            Classes = { "accent" },
            Content = "Reply",
            [!Button.CommandProperty] = new Binding("ReplyCommand"),
            [!IsEnabledProperty] = new Binding("!IsBusy"),
        };

        var threadView = new ScrollViewer
        {
            Name = "ThreadView",
            [Grid.RowProperty] = 1,
            [!IsVisibleProperty] = new Binding("IsThread"),
            Content = new StackPanel
            {
                Spacing = 12,
                MaxWidth = 900,
                HorizontalAlignment = HorizontalAlignment.Left,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        Children =
                        {
                            new Button
                            {
                                Classes = { "ghost" },
                                [!ContentControl.ContentProperty] = new Binding("HubTitle") { StringFormat = "‹ {0}" },
                                [!Button.CommandProperty] = new Binding("BackToHubCommand"),
                            },
                            threadModeration,
                        },
                    },
                    threadTitle,
                    new TextBlock
                    {
                        Classes = { "muted" },
                        Text = "This discussion is locked: no new replies.",
                        [!IsVisibleProperty] = new Binding("ShowLockedNote"),
                    },
                    postList,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children =
                        {
                            new Button
                            {
                                Content = "‹ Previous",
                                [!Button.CommandProperty] = new Binding("PrevPageCommand"),
                                [!IsVisibleProperty] = new Binding("HasPrevPage"),
                            },
                            new TextBlock
                            {
                                Classes = { "muted" },
                                [!TextBlock.TextProperty] = new Binding("PageText"),
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new Button
                            {
                                Content = "Next ›",
                                [!Button.CommandProperty] = new Binding("NextPageCommand"),
                                [!IsVisibleProperty] = new Binding("HasNextPage"),
                            },
                        },
                    },
                    new Border
                    {
                        Classes = { "panel" },
                        [!IsVisibleProperty] = new Binding("CanReply"),
                        Child = new StackPanel
                        {
                            Spacing = 8,
                            Children =
                            {
                                replyText,
                                postReply,
                            },
                        },
                    },
                },
            },
        };

        var signedIn = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            [!IsVisibleProperty] = new Binding("IsSignedIn"),
            Children =
            {
                new StackPanel
                {
                    Spacing = 8,
                    Margin = new Thickness(0, 0, 0, 10),
                    Children =
                    {
                        new Border
                        {
                            Classes = { "card" },
                            Padding = new Thickness(12),
                            [!IsVisibleProperty] = new Binding("NeedsName"),
                            Child = new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        TextWrapping = TextWrapping.Wrap,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Text = "Choose a display name before you post. Other players see it instead of your email.",
                                    },
                                    new Button
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Classes = { "accent" },
                                        Content = "Choose a name",
                                        [!Button.CommandProperty] = new Binding("OpenProfileCommand"),
                                    },
                                },
                            },
                        },
                        message,
                    },
                },
                hubsView,
                hubView,
                threadView,
            },
        };

        Content = new Grid
        {
            Children =
            {
                signInPanel,
                signedIn,
            },
        };

        foreach (var named in new Control[]
        {
            message, hubsView, hubSearch, hubList, hubView, hubTitle, newThread, newTitle, newBody,
            postThread, threadList, reportsPanel, threadView, threadModeration, lockThread, threadTitle,
            postList, replyText, postReply,
        })
        {
            scope.Register(named.Name!, named);
        }

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
