/*
 * Code-behind for a game's store page: the markup's lists take their panels and item templates
 * from the factories in GameDetailView.Templates.cs.
 */
using Avalonia.Controls;

namespace TaltaTia.Desktop.Views;

public partial class GameDetailView : UserControl
{
    public GameDetailView()
    {
        InitializeComponent();
        GenreList.ItemsPanel = CreateWrapItemsPanel();
        GenreList.ItemTemplate = CreateBadgeTemplate();
        MediaStrip.ItemsPanel = CreateHorizontalItemsPanel();
        MediaStrip.ItemTemplate = CreateMediaThumbnailTemplate();
        DescriptionList.ItemTemplate = CreateParagraphTemplate();
        FeatureList.ItemTemplate = CreateBulletTemplate();
        FactList.ItemTemplate = CreateFactTemplate();
    }
}
