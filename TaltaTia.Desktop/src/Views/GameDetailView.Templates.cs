/*
 * Factories for the panels and item templates that the game detail page's lists use, each
 * returning a new template object per call. Each data template builds a fresh control tree for
 * every item. The typed templates bind to named properties of their view model, while the
 * object-typed ones bind to the item itself through a path-less binding and so show it as text.
 * The thumbnail template wires its button to the item's own select command and toggles a
 * "selected" style class from the item's flag. The bullet template is an instance method because
 * it looks up the accent brush from this view's resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using TaltaTia.Desktop.ViewModels;
using Shapes = Avalonia.Controls.Shapes;

namespace TaltaTia.Desktop.Views {

    partial class GameDetailView : UserControl {

        /// <summary>
        /// FuncTemplate calls the lambda each time a panel is needed, so each list gets its own
        /// StackPanel rather than sharing one.
        /// </summary>
        private static ITemplate<Panel?> CreateHorizontalItemsPanel() =>
            new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

        private static IDataTemplate CreateMediaThumbnailTemplate() =>
            new FuncDataTemplate<MediaItemViewModel>((_, _) => {
                // UniformToFill scales the image to cover the whole frame and crops any overflow;
                // the frame's ClipToBounds keeps that crop inside the rounded border.
                var preview = new Image { Stretch = Stretch.UniformToFill };
                preview.Bind(Image.SourceProperty, new Binding(nameof(MediaItemViewModel.Thumbnail)));

                // The path is a triangle 9 wide and 11 tall. The 3-pixel left margin nudges it
                // right of centre so it looks centred inside the circle.
                var playIcon = new Shapes.Path {
                    Data = Geometry.Parse("M 0,0 L 9,5.5 L 0,11 Z"),
                    Fill = new ImmutableSolidColorBrush(0xFFFFFFFFu),
                    Width = 9,
                    Height = 11,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(3, 0, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // A corner radius of 15, half the 30-pixel width and height, makes the badge a
                // circle.
                var playBadge = new Border {
                    Width = 30,
                    Height = 30,
                    CornerRadius = new CornerRadius(15),
                    Background = new ImmutableSolidColorBrush(0xB003060Cu),
                    BorderBrush = new ImmutableSolidColorBrush(0xCCFFFFFFu),
                    BorderThickness = new Thickness(1.5),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = playIcon
                };
                // The badge shows only while the item's IsVideo is true; the preview image stays
                // visible either way.
                playBadge.Bind(Visual.IsVisibleProperty, new Binding(nameof(MediaItemViewModel.IsVideo)));

                // A Grid with no row or column definitions puts every child in one cell, so the
                // badge, added second, is drawn on top of the preview.
                var grid = new Grid();
                grid.Children.Add(preview);
                grid.Children.Add(playBadge);

                var frame = new Border {
                    Width = 128,
                    Height = 72,
                    CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(2),
                    ClipToBounds = true,
                    Background = new ImmutableSolidColorBrush(0xFF0B1424u),
                    Child = grid
                };
                frame.Classes.Add("frame");
                // BindClass adds the "selected" class while IsSelected is true and removes it when
                // it is false, so styles for that class can mark the chosen thumbnail.
                frame.BindClass("selected", new Binding(nameof(MediaItemViewModel.IsSelected)), null);

                var button = new Button { Content = frame };
                button.Classes.Add("thumb");
                // This binding resolves against the thumbnail's own item, so each button runs its
                // item's SelectCommand and passes no command parameter.
                button.Bind(Button.CommandProperty, new Binding(nameof(MediaItemViewModel.SelectCommand)));
                button.Bind(ToolTip.TipProperty, new Binding(nameof(MediaItemViewModel.Caption)));
                return button;
            });

        /// <summary>
        /// Typed on object, so the template accepts any item; the path-less binding shows the item
        /// itself as the paragraph text.
        /// </summary>
        private static IDataTemplate CreateParagraphTemplate() =>
            new FuncDataTemplate<object>((_, _) => {
                var text = new TextBlock {
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 22,
                    Margin = new Thickness(0, 0, 0, 10),
                    Foreground = new ImmutableSolidColorBrush(0xFFC9D6E8u)
                };
                text.Bind(TextBlock.TextProperty, new Binding());
                return text;
            });

        /// <summary>
        /// Not static, because the accent brush is looked up through this view's resources.
        /// </summary>
        private IDataTemplate CreateBulletTemplate() =>
            new FuncDataTemplate<object>((_, _) => {
                var dot = new Shapes.Ellipse {
                    Width = 6,
                    Height = 6,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The lookup runs each time a row is built. If no "Accent" resource is found, or
                // it is not an IBrush, the dot is left with no fill.
                if (this.TryFindResource("Accent", out var accent))
                    dot.Fill = accent as IBrush;

                var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
                text.Bind(TextBlock.TextProperty, new Binding());

                var row = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Margin = new Thickness(0, 3, 0, 3)
                };
                row.Children.Add(dot);
                row.Children.Add(text);
                return row;
            });

        /// <summary>
        /// The label sits in a fixed 110-pixel column, so every value starts at the same x position
        /// across rows, and the value wraps within the remaining width.
        /// </summary>
        private static IDataTemplate CreateFactTemplate() =>
            new FuncDataTemplate<GameFact>((_, _) => {
                var label = new TextBlock { FontSize = 12 };
                label.Classes.Add("muted");
                label.Bind(TextBlock.TextProperty, new Binding(nameof(GameFact.Label)));

                var value = new TextBlock {
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(value, 1);
                value.Bind(TextBlock.TextProperty, new Binding(nameof(GameFact.Value)));

                var grid = new Grid {
                    ColumnDefinitions = new ColumnDefinitions("110,*"),
                    Margin = new Thickness(0, 4, 0, 4)
                };
                grid.Children.Add(label);
                grid.Children.Add(value);
                return grid;
            });

        /// <summary>
        /// Items flow left to right and wrap onto new lines, with 8 pixels between items and 8
        /// pixels between lines.
        /// </summary>
        private static ITemplate<Panel?> CreateWrapItemsPanel() =>
            new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 8, LineSpacing = 8 });

        private static IDataTemplate CreateBadgeTemplate() =>
            new FuncDataTemplate<object>((_, _) => {
                var text = new TextBlock { FontSize = 11.5 };
                text.Bind(TextBlock.TextProperty, new Binding());

                var badge = new Border { Child = text };
                // The badge has no brushes or padding of its own; its look comes from styles that
                // target the "badge" class.
                badge.Classes.Add("badge");
                return badge;
            });
    }
}
