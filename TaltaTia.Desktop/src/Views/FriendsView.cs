/*
 * Builds the friends screen in code, registering named controls in a name scope so the
 * constructor's lookups can find them. View-model bindings decide whether the sign-in,
 * display-name or main panel shows. The constructor keeps chat scrolled and lets Enter or Space
 * open the selected friend.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using TaltaTia.Contracts;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Desktop.Views;

public partial class FriendsView : UserControl
{
    /// <summary>
    /// Builds the control tree first, then wires chat stickiness and list key handling; each step
    /// is skipped if its named lookup returns null.
    /// </summary>
    public FriendsView()
    {
        // Must run first, because the lookups below rely on the name scope it sets.
        InitializeComponent();

        var lines = this.Find<ItemsControl>("ChatLines");
        var scroll = this.Find<ScrollViewer>("ChatScroll");
        // Stickiness attaches only when both named chat controls exist, so renaming either one
        // turns it off without an error.
        if (lines != null && scroll != null)
            ChatStickiness.Attach(scroll, lines);

        var friends = this.Find<ListBox>("FriendList");
        // Tunnel routing runs this before the list handles the key itself.
        friends?.AddHandler(InputElement.KeyDownEvent, OnListKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Opens the selected friend on Enter or Space; every other key returns at once and reaches the
    /// list as usual.
    /// </summary>
    private void OnListKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key is not (Avalonia.Input.Key.Enter or Avalonia.Input.Key.Space))
            return;
        // With nothing selected the key stays unhandled and reaches the list.
        if ((sender as ListBox)?.SelectedItem is FriendItemViewModel item)
        {
            // Marking the key handled keeps the list from processing the same key afterwards.
            e.Handled = true;
            // The task is discarded, and nothing happens unless the context is a FriendsViewModel.
            _ = DataContext is FriendsViewModel vm ? vm.OpenAsync(item) : Task.CompletedTask;
        }
    }

    /// <summary>
    /// Stacks three root panels in one grid, and their visibility bindings pick which one shows.
    /// Controls passed through Named are registered under that name, and the scope is attached and
    /// completed only at the end.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            names.Register(name, element);
            return element;
        }

        TextBlock Eyebrow(string text) => new TextBlock { Classes = { "eyebrow" }, Text = text };

        var warn = Application.Current?.FindResource("Warn") as IBrush;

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
                        Data = Icons.Friends,
                        Width = 40,
                        Height = 40,
                    },
                    new TextBlock
                    {
                        Classes = { "h1" },
                        Text = "Friends",
                        HorizontalAlignment = HorizontalAlignment.Center,
                        FontSize = 24,
                    },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        Text = "Sign in to add friends, see what they're playing and chat.",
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

        var needsNamePanel = Named(new Border
        {
            Classes = { "panel" },
            Width = 480,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(32),
            [!IsVisibleProperty] = new Binding("ShowNeedsName"),
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "h2" },
                        Text = "Choose a display name first",
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        Text = "Friends see your display name. Until you choose one, TaltaTia keeps you hidden from other players, because the automatic name comes from your email.",
                    },
                    Named(new Button
                    {
                        Classes = { "accent" },
                        Content = "Choose a name",
                        HorizontalAlignment = HorizontalAlignment.Center,
                        [!Button.CommandProperty] = new Binding("OpenProfileCommand"),
                    }, "ChooseName"),
                },
            },
        }, "NeedsNamePanel");

        var codePanel = new Border
        {
            Classes = { "panel" },
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Eyebrow("YOUR FRIEND CODE"),
                    Named(new SelectableTextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("FriendCode"),
                        FontSize = 24,
                        FontWeight = FontWeight.SemiBold,
                        FontFamily = new FontFamily("Consolas, monospace"),
                    }, "FriendCode"),
                    new TextBlock
                    {
                        Classes = { "muted" },
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Give this to a friend so they can add you. You choose who to accept.",
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new Button
                            {
                                Classes = { "ghost" },
                                Content = "Get a new code",
                                [!Button.CommandProperty] = new Binding("NewFriendCodeCommand"),
                                [ToolTip.TipProperty] = "The old code stops working",
                            },
                        },
                    },
                    Named(new CheckBox
                    {
                        Content = "Appear offline to friends",
                        [!CheckBox.IsCheckedProperty] = new Binding("AppearOffline"),
                    }, "AppearOffline"),
                },
            },
        };

        var addPanel = new Border
        {
            Classes = { "panel" },
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Eyebrow("ADD A FRIEND"),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,8,Auto"),
                        Children =
                        {
                            Named(new TextBox
                            {
                                [!TextBox.TextProperty] = new Binding("AddCode"),
                                PlaceholderText = "ABCDE-23456",
                                MaxLength = 20,
                            }, "AddCode"),
                            Named(new Button
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "accent" },
                                Content = "Send request",
                                [!Button.CommandProperty] = new Binding("AddFriendCommand"),
                                [!IsEnabledProperty] = new Binding("!IsBusy"),
                            }, "AddFriend"),
                        },
                    },
                    Named(new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Message"),
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = warn,
                        [!IsVisibleProperty] = new Binding("Message") { Converter = ObjectConverters.IsNotNull },
                    }, "FriendsMessage"),
                },
            },
        };

        var gameInvitesPanel = Named(new Border
        {
            Classes = { "panel" },
            [!IsVisibleProperty] = new Binding("HasGameInvites"),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Eyebrow("GAME INVITES"),
                    Named(new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("GameInvites"),
                        ItemTemplate = GameInviteTemplate,
                    }, "GameInviteList"),
                },
            },
        }, "GameInvitesPanel");

        var incomingPanel = new Border
        {
            Classes = { "panel" },
            [!IsVisibleProperty] = new Binding("HasIncoming"),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Eyebrow("FRIEND REQUESTS"),
                    Named(new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Incoming"),
                        ItemTemplate = FriendRequestTemplate,
                    }, "IncomingList"),
                },
            },
        };

        var friendsPanel = new Border
        {
            Classes = { "panel" },
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    Eyebrow("FRIENDS"),
                    new TextBlock
                    {
                        Classes = { "muted" },
                        TextWrapping = TextWrapping.Wrap,
                        [!IsVisibleProperty] = new Binding("IsEmpty"),
                        Text = "No friends yet. Share your friend code, or add someone's.",
                    },
                    Named(new ListBox
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Friends"),
                        [!ListBox.SelectedItemProperty] = new Binding("SelectedFriend"),
                        Background = new ImmutableSolidColorBrush(Colors.Transparent),
                        ItemTemplate = new FuncDataTemplate<FriendItemViewModel>((_, _) => TemplateBuilder.BuildFriendRow()),
                    }, "FriendList"),
                },
            },
        };

        var outgoingPanel = new Border
        {
            Classes = { "panel" },
            [!IsVisibleProperty] = new Binding("HasOutgoing"),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    Eyebrow("WAITING FOR AN ANSWER"),
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Outgoing"),
                        ItemTemplate = new FuncDataTemplate<FriendRequestItemViewModel>((_, _) => TemplateBuilder.BuildOutgoingRequestRow()),
                    },
                },
            },
        };

        var blockedPanel = new Border
        {
            Classes = { "panel" },
            [!IsVisibleProperty] = new Binding("HasBlocked"),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    Eyebrow("BLOCKED"),
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Blocked"),
                        ItemTemplate = new FuncDataTemplate<BlockedPlayerDto>((_, _) => TemplateBuilder.BuildBlockedPlayerRow()),
                    },
                },
            },
        };

        var chatHeader = new Border
        {
            Padding = new Thickness(20, 14, 20, 14),
            BorderBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0x22FFFFFF)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Children =
                        {
                            Named(new TextBlock
                            {
                                Classes = { "h2" },
                                [!TextBlock.TextProperty] = new Binding("ChatTitle"),
                            }, "ChatTitle"),
                            new TextBlock
                            {
                                Classes = { "muted" },
                                [!TextBlock.TextProperty] = new Binding("ChatStatus"),
                            },
                        },
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new Button
                            {
                                Classes = { "ghost" },
                                Content = "Remove friend",
                                [!IsVisibleProperty] = new Binding("!IsConfirmingBlock"),
                                [!Button.CommandProperty] = new Binding("RemoveFriendCommand"),
                                [!Button.CommandParameterProperty] = new Binding("SelectedFriend"),
                            },
                            new Button
                            {
                                Classes = { "ghost" },
                                Content = "Block",
                                [!Button.CommandProperty] = new Binding("AskBlockCommand"),
                                [!IsVisibleProperty] = new Binding("!IsConfirmingBlock"),
                            },
                            new TextBlock
                            {
                                Text = "Block? They won't be able to contact you.",
                                VerticalAlignment = VerticalAlignment.Center,
                                [!IsVisibleProperty] = new Binding("IsConfirmingBlock"),
                            },
                            Named(new Button
                            {
                                Content = "Block",
                                [!Button.CommandProperty] = new Binding("BlockSelectedCommand"),
                                [!IsVisibleProperty] = new Binding("IsConfirmingBlock"),
                            }, "ConfirmBlock"),
                            new Button
                            {
                                Content = "Cancel",
                                [!Button.CommandProperty] = new Binding("CancelBlockCommand"),
                                [!IsVisibleProperty] = new Binding("IsConfirmingBlock"),
                            },
                        },
                    },
                },
            },
        };

        var chatScroll = Named(new ScrollViewer
        {
            [Grid.RowProperty] = 1,
            Padding = new Thickness(20, 10, 20, 10),
            Content = Named(new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("Messages"),
                ItemTemplate = new FuncDataTemplate<ChatLineViewModel>((_, _) => TemplateBuilder.BuildChatLine()),
            }, "ChatLines"),
        }, "ChatScroll");

        var draft = Named(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Draft"),
            PlaceholderText = "Message",
            MaxLength = 2000,
            AcceptsReturn = false,
        }, "Draft");
        draft.KeyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(Key.Enter),
            [!KeyBinding.CommandProperty] = new Binding("DataContext.SendCommand") { Source = draft },
        });

        var composer = new StackPanel
        {
            [Grid.RowProperty] = 2,
            Margin = new Thickness(16, 8, 16, 16),
            Spacing = 6,
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("ChatMessage"),
                    Foreground = warn,
                    TextWrapping = TextWrapping.Wrap,
                    [!IsVisibleProperty] = new Binding("ChatMessage") { Converter = ObjectConverters.IsNotNull },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,8,Auto"),
                    Children =
                    {
                        draft,
                        Named(new Button
                        {
                            [Grid.ColumnProperty] = 2,
                            Classes = { "accent" },
                            Content = "Send",
                            [!Button.CommandProperty] = new Binding("SendCommand"),
                        }, "SendChat"),
                    },
                },
            },
        };

        var chatPanel = Named(new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            [!IsVisibleProperty] = new Binding("HasChat"),
            Children = { chatHeader, chatScroll, composer },
        }, "ChatPanel");

        var chatColumn = new Border
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "panel" },
            Padding = new Thickness(0),
            Child = new Grid
            {
                Children =
                {
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Spacing = 10,
                        [!IsVisibleProperty] = new Binding("!HasChat"),
                        Children =
                        {
                            new Avalonia.Controls.Shapes.Path
                            {
                                Classes = { "icon", "dim" },
                                Data = Icons.Community,
                                Width = 40,
                                Height = 40,
                                HorizontalAlignment = HorizontalAlignment.Center,
                            },
                            new TextBlock
                            {
                                Classes = { "muted" },
                                Text = "Choose a friend to chat.",
                                HorizontalAlignment = HorizontalAlignment.Center,
                            },
                        },
                    },
                    chatPanel,
                },
            },
        };

        var friendsMain = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("360,18,*"),
            [!IsVisibleProperty] = new Binding("ShowMain"),
            Children =
            {
                new ScrollViewer
                {
                    Content = new StackPanel
                    {
                        Spacing = 14,
                        Children =
                        {
                            codePanel,
                            addPanel,
                            gameInvitesPanel,
                            incomingPanel,
                            friendsPanel,
                            outgoingPanel,
                            blockedPanel,
                        },
                    },
                },
                chatColumn,
            },
        }, "FriendsMain");

        Content = new Grid
        {
            Children = { signInPanel, needsNamePanel, friendsMain },
        };

        NameScope.SetNameScope(this, names);
        names.Complete();
    }
}
