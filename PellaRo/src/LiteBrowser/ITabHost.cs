/*
 * Declares the callbacks a BrowserTab makes to its owning host: changes to state, status and
 * navigation, page messages, downloads, popups, close requests and shortcuts. The host also
 * supplies the shared WebView2 environment the tabs run on.
 */
namespace LiteBrowser;

using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

/// <summary>Callbacks from a <see cref="BrowserTab"/> up to the session that owns it, so
/// popups and downloads can become real tabs and shell operations act on the active tab.</summary>
public interface ITabHost
{
    CoreWebView2Environment Environment { get; }
    void TabChanged(BrowserTab tab);
    void TabStatus(BrowserTab tab, string message);
    void TabNavigated(BrowserTab tab);
    void TabWebMessage(BrowserTab tab, string json);
    /// <summary>
    /// The host decides here whether the download proceeds; WebView2Session cancels blocked ones.
    /// </summary>
    void TabDownload(BrowserTab tab, CoreWebView2DownloadOperation op);

    /// <summary>window.open / target=_blank from the tab: the host creates a real tab on the
    /// same environment and returns it so its opener relationship survives.</summary>
    Task<BrowserTab> TabPopupAsync(BrowserTab opener);

    /// <summary>window.close() from the tab's page: the host closes the tab explicitly.</summary>
    void TabCloseRequested(BrowserTab tab);

    /// <summary>True when the host consumed the shortcut (app-level tab/location shortcuts).</summary>
    bool TabShortcut(BrowserTab tab, System.Windows.Forms.Keys keyData);
}
