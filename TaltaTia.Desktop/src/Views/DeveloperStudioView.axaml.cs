/*
 * Hands the view model folder and file picker delegates once its data context is a
 * DeveloperStudioViewModel, so it can request local paths without using Avalonia's storage API.
 * Each picker uses the window's storage provider and returns an empty result when no provider can
 * open one.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Platform.Storage;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Desktop.Views;

public partial class DeveloperStudioView : UserControl
{
    public DeveloperStudioView()
    {
        InitializeComponent(true);
        // The game and build rows are built in code; the media rows use the markup's template.
        GameList.ItemTemplate = CreateGameItemTemplate();
        BuildList.ItemTemplate = new FuncDataTemplate<StudioBuildItem>((_, _) => CreateBuildItem());
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is DeveloperStudioViewModel vm)
        {
            // The view shown last owns the pickers: a view built again for the same page takes
            // them over from the one that has left the window.
            vm.PickFolder = PickFolderAsync;
            vm.PickFiles = PickFilesAsync;
        }
    }


    private async Task<IReadOnlyList<string>> PickFilesAsync(bool videos, bool multiple)
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null || !provider.CanOpen) return Array.Empty<string>();
        var type = videos
            ? new FilePickerFileType("Videos (MP4, WebM)") { Patterns = new[] { "*.mp4", "*.webm" } }
            : new FilePickerFileType("Images (PNG, JPEG, WebP)") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp" } };
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = videos ? "Choose a video" : multiple ? "Choose screenshots" : "Choose header art",
            AllowMultiple = multiple,
            FileTypeFilter = new[] { type }
        });
        // Picks without a local path are dropped, so the list can be shorter than the selection;
        // cancelling gives an empty list.
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }
    private async Task<string?> PickFolderAsync()
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null || !provider.CanPickFolder) return null;
        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose your packaged game folder", AllowMultiple = false });
        // Cancelling, or a folder with no local path, returns null.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }
}
