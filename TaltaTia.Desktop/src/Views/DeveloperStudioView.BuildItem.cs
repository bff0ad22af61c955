/*
 * Builds, in code, the visual for one uploaded build: a row with version, live badge, status,
 * notes and a "Make live" button, and under it a confirmation strip with a question, a confirm
 * button and a cancel button. Every text, visibility and command is bound to the inherited
 * DataContext, so the controls hold no state of their own. The data context's properties decide
 * when the first button, the strip and the confirm button show or work. The two named buttons go
 * into a name scope on the root, so they can be found by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TaltaTia.Desktop.Views;

public partial class DeveloperStudioView : UserControl
{
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Each call builds a new, separate tree. The bindings have no Source, so they resolve against
    /// whatever DataContext the root receives.
    /// </summary>
    private static Control CreateBuildItem()
    {
        // A scope for each item means the same button names in many items don't clash, since one
        // scope rejects a name registered twice.
        var scope = new NameScope();

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Label"));

        var liveBadge = new Border
        {
            Padding = new Thickness(6, 1, 6, 1),
            CornerRadius = new CornerRadius(4),
            Background = new ImmutableSolidColorBrush(0xFF1F7A4D),
            Child = new TextBlock
            {
                Text = "LIVE",
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
            }
        };
        liveBadge.Classes.Add("badge");
        liveBadge.Bind(Visual.IsVisibleProperty, new Binding("IsLive"));

        var status = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        status.Classes.Add("muted");
        status.Bind(TextBlock.TextProperty, new Binding("State"));
        // The status shows only while State has text.
        status.Bind(Visual.IsVisibleProperty, new Binding("State") { Converter = StringConverters.IsNotNullOrEmpty });

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        header.Children.Add(title);
        header.Children.Add(liveBadge);
        header.Children.Add(status);

        var notes = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        notes.Classes.Add("muted");
        notes.Bind(TextBlock.TextProperty, new Binding("Detail"));

        var details = new StackPanel { Spacing = 2 };
        details.Children.Add(header);
        details.Children.Add(notes);

        var makeLive = new Button
        {
            Name = "MakeLive",
            Content = "Make live",
            VerticalAlignment = VerticalAlignment.Center
        };
        scope.Register("MakeLive", makeLive);
        // Column 1 is the Auto column, so the button takes its own width and the details, left in
        // column 0, fill the star width.
        Grid.SetColumn(makeLive, 1);
        makeLive.Bind(Button.CommandProperty, new Binding("AskMakeLiveCommand"));
        makeLive.Bind(Visual.IsVisibleProperty, new Binding("CanMakeLive"));

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10
        };
        row.Children.Add(details);
        row.Children.Add(makeLive);

        var question = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // For a Version of "1.2.0" the question reads "Make 1.2.0 the version players get?".
        question.Bind(TextBlock.TextProperty, new Binding("Dto.Version") { StringFormat = "Make {0} the version players get?" });

        var confirmMakeLive = new Button
        {
            Name = "ConfirmMakeLive",
            Content = "Make live"
        };
        scope.Register("ConfirmMakeLive", confirmMakeLive);
        confirmMakeLive.Classes.Add("accent");
        confirmMakeLive.Bind(Button.CommandProperty, new Binding("ConfirmMakeLiveCommand"));
        // Confirm is disabled while IsWorking is true. Cancel has no such binding, so it stays
        // enabled.
        confirmMakeLive.Bind(InputElement.IsEnabledProperty, new Binding("!IsWorking"));

        var cancel = new Button { Content = "Cancel" };
        cancel.Bind(Button.CommandProperty, new Binding("CancelMakeLiveCommand"));

        var confirmation = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        confirmation.Bind(Visual.IsVisibleProperty, new Binding("IsConfirming"));
        confirmation.Children.Add(question);
        confirmation.Children.Add(confirmMakeLive);
        confirmation.Children.Add(cancel);

        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(row);
        content.Children.Add(confirmation);

        var root = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Child = content
        };
        root.Classes.Add("panel");
        // The scope is attached only after both names are registered, so lookups from this root
        // find both buttons.
        NameScope.SetNameScope(root, scope);

        return root;
    }
}
