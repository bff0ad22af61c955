/*
 * One browser tab: a WinForms panel holding a WebView2 control on the host's shared environment.
 * The tab turns the core's events into host callbacks (state changes, load failures, page
 * messages, downloads, popups, window.close() and shortcuts), blocks ad requests when asked, and
 * turns typed input into an address or a search.
 */
namespace LiteBrowser;

using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;

/// <summary>A WebView2 tab that reports to its <see cref="ITabHost"/>.</summary>
public sealed partial class BrowserTab : IDisposable
{
    /// <summary>Hosts of ad networks; a request to one of them or a subdomain is refused.</summary>
    private static readonly string[] AdHosts =
    [
        "doubleclick.net", "googlesyndication.com", "googleadservices.com", "adservice.google.com",
        "amazon-adsystem.com", "adnxs.com", "taboola.com", "outbrain.com", "criteo.com", "adsrvr.org",
    ];

    /// <summary>Hosts of tracking scripts and beacons.</summary>
    private static readonly string[] TrackerHosts =
    [
        "google-analytics.com", "googletagmanager.com", "scorecardresearch.com", "hotjar.com", "quantserve.com",
    ];

    /// <summary>Hosts of social-network widgets embedded in other sites.</summary>
    private static readonly string[] SocialHosts =
    [
        "connect.facebook.net", "platform.twitter.com", "platform.linkedin.com",
    ];

    /// <summary>YouTube's ad and ad-tracking endpoints, as host and path prefix.</summary>
    private static readonly string[] YouTubeAdPaths =
    [
        "youtube.com/api/stats/ads", "youtube.com/pagead/", "youtube.com/get_midroll_", "youtube.com/ptracking",
    ];

    private readonly ITabHost _host;
    private string[] _blockedHosts = [];
    private string[] _blockedPaths = [];

    public BrowserTab(ITabHost host)
    {
        _host = host;
        WebView = new TabWebView(this) { Dock = DockStyle.Fill };
        View = new Panel { Visible = false };
        View.Controls.Add(WebView);
    }

    /// <summary>The panel a presenter shows; it holds the WebView.</summary>
    public Panel View { get; }

    public WebView2 WebView { get; }

    public string Title => WebView.CoreWebView2?.DocumentTitle ?? "";
    public string Url => WebView.CoreWebView2?.Source ?? "";
    /// <summary>True from a navigation's start until it completes.</summary>
    public bool IsLoading { get; private set; }
    public bool CanGoBack => WebView.CoreWebView2?.CanGoBack ?? false;
    public bool CanGoForward => WebView.CoreWebView2?.CanGoForward ?? false;

    private CoreWebView2 Core
        => WebView.CoreWebView2 ?? throw new InvalidOperationException("The tab isn't initialized.");

    /// <summary>Creates the core on the host's environment and wires its events to the host.</summary>
    public async Task InitializeAsync()
    {
        await WebView.EnsureCoreWebView2Async(_host.Environment);
        CoreWebView2 core = Core;
        core.SourceChanged += (_, _) => _host.TabChanged(this);
        core.DocumentTitleChanged += (_, _) => _host.TabChanged(this);
        core.HistoryChanged += (_, _) => _host.TabChanged(this);
        core.NavigationStarting += (_, _) =>
        {
            IsLoading = true;
            _host.TabChanged(this);
        };
        core.NavigationCompleted += (_, e) =>
        {
            IsLoading = false;
            if (e.IsSuccess)
            {
                _host.TabStatus(this, "");
                _host.TabNavigated(this);
            }
            // A cancelled navigation (a policy, Stop, or a newer navigation) is no load failure, nor is
            // one that turned into a download, which the runtime ends as ConnectionAborted.
            else if (e.WebErrorStatus is not (CoreWebView2WebErrorStatus.OperationCanceled
                     or CoreWebView2WebErrorStatus.ConnectionAborted))
            {
                _host.TabStatus(this, $"Couldn't load page ({e.WebErrorStatus}).");
            }
            _host.TabChanged(this);
        };
        core.WebMessageReceived += (_, e) => _host.TabWebMessage(this, e.WebMessageAsJson);
        core.DownloadStarting += (_, e) =>
        {
            // The app lists downloads itself, in place of WebView2's download flyout.
            e.Handled = true;
            _host.TabDownload(this, e.DownloadOperation);
        };
        core.NewWindowRequested += async (_, e) =>
        {
            CoreWebView2Deferral deferral = e.GetDeferral();
            try
            {
                BrowserTab popup = await _host.TabPopupAsync(this);
                e.NewWindow = popup.WebView.CoreWebView2;
            }
            catch (Exception)
            {
                // No tab could be made (the session is closing): the popup is dropped.
            }
            finally
            {
                e.Handled = true;
                deferral.Complete();
            }
        };
        core.WindowCloseRequested += (_, _) => _host.TabCloseRequested(this);
    }

    /// <summary>
    /// Refuses requests to ad, tracker and social-widget hosts and YouTube's ad endpoints, each
    /// group when its flag is set.
    /// </summary>
    public void ConfigureResourceBlocking(bool ads, bool trackers, bool social, bool youTubeAds)
    {
        _blockedHosts = [.. ads ? AdHosts : [], .. trackers ? TrackerHosts : [], .. social ? SocialHosts : []];
        _blockedPaths = youTubeAds ? YouTubeAdPaths : [];
        if (_blockedHosts.Length == 0 && _blockedPaths.Length == 0) return;
        CoreWebView2 core = Core;
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            if (IsBlocked(e.Request.Uri))
                e.Response = _host.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
        };
    }

    private bool IsBlocked(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? u)) return false;
        string host = u.IdnHost.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? u.IdnHost[4..] : u.IdnHost;
        string hostAndPath = host + u.AbsolutePath;
        return _blockedHosts.Any(h => host.Equals(h, StringComparison.OrdinalIgnoreCase)
                   || host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase))
            || _blockedPaths.Any(p => hostAndPath.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A tab in the background asks the browser to use less memory.</summary>
    public void SetForeground(bool foreground)
    {
        if (WebView.CoreWebView2 is { } core)
            core.MemoryUsageTargetLevel = foreground
                ? CoreWebView2MemoryUsageTargetLevel.Normal
                : CoreWebView2MemoryUsageTargetLevel.Low;
    }

    /// <summary>
    /// Turns address-bar input into a URL: an address with a scheme stays as it is, a host name
    /// (with a dot, or localhost, optionally with port and path) gets https:// (http:// for
    /// localhost), and anything else becomes a search with the template.
    /// </summary>
    public static string NormalizeInput(string input, string searchTemplate)
    {
        string text = input.Trim();
        if (text.Length == 0) return "about:blank";
        bool hasSpace = text.Any(char.IsWhiteSpace);
        if (!hasSpace && SchemeRegex().IsMatch(text) && Uri.TryCreate(text, UriKind.Absolute, out _))
            return text;
        if (!hasSpace && HostRegex().Match(text) is { Success: true } m)
        {
            bool local = m.Groups["host"].Value.Equals("localhost", StringComparison.OrdinalIgnoreCase);
            string url = (local ? "http://" : "https://") + text;
            if (Uri.TryCreate(url, UriKind.Absolute, out _)) return url;
        }
        return searchTemplate + Uri.EscapeDataString(text);
    }

    /// <summary>A scheme, unless what follows the colon is a port ("localhost:8080").</summary>
    [GeneratedRegex(@"^[a-z][a-z0-9+.-]*:(?!\d+(?:[/?#]|$))", RegexOptions.IgnoreCase)]
    private static partial Regex SchemeRegex();

    [GeneratedRegex(@"^(?<host>localhost|[^\s/:?#.]+(?:\.[^\s/:?#.]+)+)(?::\d+)?(?:[/?#].*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex HostRegex();

    public void Navigate(string url, string searchTemplate) => Core.Navigate(NormalizeInput(url, searchTemplate));
    public void GoBack() => WebView.CoreWebView2?.GoBack();
    public void GoForward() => WebView.CoreWebView2?.GoForward();
    public void Reload() => WebView.CoreWebView2?.Reload();
    public void Stop() => WebView.CoreWebView2?.Stop();

    /// <summary>Closes the WebView and its panel.</summary>
    public void Dispose()
    {
        WebView.Dispose();
        View.Dispose();
    }

    /// <summary>The WebView2 control, handing keyboard shortcuts to the host first.</summary>
    private sealed class TabWebView(BrowserTab owner) : WebView2
    {
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            => owner._host.TabShortcut(owner, keyData) || base.ProcessCmdKey(ref msg, keyData);
    }
}
