/*
 * Plays a game page's video in a WebView2 view hosted in the Avalonia window. The view opens the
 * video file from the game's folder; the runtime shows it in its own media player. On Windows the
 * WebView2 control becomes a child window of the native parent Avalonia hands over. Elsewhere the
 * WebView2 stand-in (stubs/WebView2) takes the runtime's place: it loads and draws nothing, and the
 * host shows Avalonia's default native child.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using Microsoft.Web.WebView2.Core;
using TaltaTia.Desktop.Services;

namespace TaltaTia.Desktop.Platform;

public sealed class WebView2TrailerPlayerFactory : ITrailerPlayerFactory
{
    /// <summary>Whether a WebView2 runtime answers with its version.</summary>
    public static bool IsRuntimeAvailable()
    {
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (WebView2RuntimeNotFoundException) { return false; }
    }

    public object? CreateTrailerView(ShowcaseGame game, ShowcaseMedia video)
        => game.PathOf(video.File) is { } path ? new TrailerView(new Uri(path)) : null;

    private sealed class TrailerView(Uri video) : NativeControlHost
    {
        private TrailerWebView? _view;

        protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
        {
            _view = new TrailerWebView(parent.Handle) { Dock = System.Windows.Forms.DockStyle.Fill };
            _ = PlayAsync(_view);
            if (!OperatingSystem.IsWindows()) return base.CreateNativeControlCore(parent);
            _view.CreateControl();
            return new PlatformHandle(_view.Handle, "HWND");
        }

        private async Task PlayAsync(TrailerWebView view)
        {
            try
            {
                var env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(DesktopSettings.LauncherDataRoot, "TrailerWebView2"));
                await view.EnsureCoreWebView2Async(env);
                view.CoreWebView2.Navigate(video.AbsoluteUri);
            }
            catch (Exception e) when (e is WebView2RuntimeNotFoundException or ObjectDisposedException or InvalidOperationException) { }
        }

        protected override void DestroyNativeControlCore(IPlatformHandle control)
        {
            _view?.Dispose();
            _view = null;
            if (!OperatingSystem.IsWindows()) base.DestroyNativeControlCore(control);
        }
    }

    /// <summary>A WebView2 control created as a child of a native parent window.</summary>
    private sealed class TrailerWebView(nint parent) : Microsoft.Web.WebView2.WinForms.WebView2
    {
        private const int WS_CHILD = 0x40000000;
        private const int WS_CLIPCHILDREN = 0x02000000;

        protected override System.Windows.Forms.CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.Parent = parent;
                cp.Style |= WS_CHILD | WS_CLIPCHILDREN;
                return cp;
            }
        }
    }
}
