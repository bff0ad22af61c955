/*
 * Runs one browser profile's tabs on a single shared WebView2 environment. Each new tab is first
 * placed as a hidden child of an off-screen parking form. It is then initialized, given ad
 * blocking and background state, and wired to the session's navigation, external-scheme,
 * page-message and permission handlers, all before it is announced and navigated. The inner tabs
 * call back through the host interface, and the session maps each callback to its public adapter
 * by a reference lookup in the tab list. Blocked navigations, launches and downloads are reported
 * as events rather than thrown. Disposal closes every tab, waits for the browser process to exit,
 * then wipes private-profile data.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using PellaRo.Core;
using PellaRo.Core.Downloads;
using PellaRo.Core.Navigation;
using PellaRo.Core.Profiles;
using PellaRo.Core.Security;

namespace PellaRo.Platform.Windows;

/// <summary>Windows <see cref="IBrowserSession"/>, one per profile, wrapping <see cref="LiteBrowser.BrowserTab"/>;
/// every native policy is bound.</summary>
public sealed class WebView2Session : IBrowserSession, IAsyncDisposable, LiteBrowser.ITabHost
{
    private readonly CoreWebView2Environment _env;
    /// <summary>
    /// Live tabs in creation order; a tab is added before its initialization, so host callbacks
    /// raised during InitializeAsync can already find it, and it is removed again on failure or
    /// close.
    /// </summary>
    private readonly List<WebView2Tab> _tabs = [];
    private readonly BrowserSessionOptions _options;
    /// <summary>
    /// Hidden form that owns every tab view no presenter is showing; set to null on dispose, after
    /// which ParkingParent throws.
    /// </summary>
    private System.Windows.Forms.Form? _parking;
    /// <summary>
    /// Set once by DisposeAsync; it makes repeated disposal a no-op and makes CreateTabAsync throw
    /// afterwards.
    /// </summary>
    private bool _disposed;

    // The navigation, download and page-message policies of PellaRo.Core.
    private readonly NavigationPolicy _navigation = new();
    private readonly DownloadPolicy _downloads = new();
    /// <summary>
    /// Only this gate's accept or reject verdict is used in this class, to move the two counters
    /// below.
    /// </summary>
    private readonly WebMessageGate _messages = new(["https://home.pellaro/"], [], 64 * 1024);
    /// <summary>The host-message gate counters, observable and testable.</summary>
    public int HostMessagesAccepted { get; private set; }
    public int HostMessagesRejected { get; private set; }
    /// <summary>
    /// Completed at most once; continuations run asynchronously, so a waiter such as DisposeAsync
    /// never resumes inside the environment's exit event handler.
    /// </summary>
    private readonly TaskCompletionSource _browserExited =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal WebView2Session(CoreWebView2Environment env, BrowserProfile profile, BrowserSessionOptions options)
    {
        _env = env;
        _options = options;
        Profile = profile;
        _parking = new System.Windows.Forms.Form
        {
            ShowInTaskbar = false,
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
            Text = "PellaRo (hidden)",
        };
        // Reading Handle creates the window now, so views can be parented to it and BeginInvoke
        // can post to it before any tab exists.
        _ = _parking.Handle; // force the handle so parking exists before any tab

        // TrySetResult makes a repeated exit notification harmless.
        _env.BrowserProcessExited += (_, _) => _browserExited.TrySetResult();
    }

    public BrowserProfile Profile { get; }

    public CoreWebView2Environment Environment => _env;

    internal System.Windows.Forms.Control ParkingParent
        => _parking ?? throw new ObjectDisposedException(nameof(WebView2Session));

    public event EventHandler<IBrowserTab>? TabAdded;
    public event EventHandler<IBrowserTab>? TabRemoved;

    public IReadOnlyList<IBrowserTab> Tabs => _tabs;

    /// <summary>
    /// A null url falls back to the configured home URL, so a tab opened here is always navigated.
    /// </summary>
    public async Task<IBrowserTab> NewTabAsync(string? url = null)
        => await CreateTabAsync(url ?? _options.HomeUrl);

    /// <summary>
    /// Passing null creates the tab without navigating it; the popup path relies on this.
    /// </summary>
    private async Task<WebView2Tab> CreateTabAsync(string? url)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        LiteBrowser.BrowserTab inner = new(this);
        WebView2Tab tab = new(this, inner);
        // The view starts under the parking form and stays there until a PellaRoTabView adopts
        // it.
        ParkingParent.Controls.Add(inner.View);
        _tabs.Add(tab);
        // On any failure the half-made tab is removed and disposed, and the exception is rethrown,
        // so TabAdded is never raised for it.
        try
        {
            await inner.InitializeAsync();
            inner.ConfigureResourceBlocking(_options.BlockAds, false, false, _options.BlockYouTubeAds);
            inner.SetForeground(false);
            AttachPolicies(tab);
        }
        catch
        {
            _tabs.Remove(tab);
            inner.Dispose();
            throw;
        }
        // TabAdded fires only after every handler is attached and before the first navigation.
        TabAdded?.Invoke(this, tab);
        // Goes through the adapter's Navigate, so input normalization and the navigation policy
        // apply to the first URL as well.
        if (url is not null) tab.Navigate(url);
        return tab;
    }

    private void AttachPolicies(WebView2Tab tab)
    {
        CoreWebView2 core = tab.Inner.WebView.CoreWebView2;
        try
        {
            // A failure to set the download folder is swallowed, so the tab still gets all the
            // handlers below.
            core.Profile.DefaultDownloadFolderPath = _options.DownloadFolder;
        }
        catch
        {
        }

        core.NavigationStarting += (_, e) =>
        {
            (NavigationVerdict verdict, string reason) = _navigation.Evaluate(e.Uri);
            // Internal URIs are never cancelled here, even when the policy returns a non-Allow
            // verdict.
            if (verdict != NavigationVerdict.Allow && !_navigation.IsInternal(e.Uri))
            {
                e.Cancel = true;
                NavigationBlocked?.Invoke(this, new NavigationBlockedEvent(tab.Id, e.Uri, verdict, reason));
            }
        };
        // Scheme policy: external schemes (`mailto:` and friends) bypass NavigationStarting.
        core.LaunchingExternalUriScheme += (_, e) =>
        {
            // Every external-scheme launch is cancelled; an Allow verdict is reported as Confirm,
            // so this handler itself never launches anything.
            e.Cancel = true;
            (NavigationVerdict verdict, string reason)
                = _navigation.Evaluate(e.Uri);
            NavigationBlocked?.Invoke(this, new NavigationBlockedEvent(
                tab.Id, e.Uri,
                verdict == NavigationVerdict.Allow ? NavigationVerdict.Confirm : verdict,
                reason));
        };
        // Page messages go through the WebMessageGate: only the trusted origin's JSON is accepted.
        core.WebMessageReceived += (_, e) =>
        {
            string json;
            // If the payload cannot be read, an empty string is still passed to the gate.
            try { json = e.WebMessageAsJson; }
            catch { json = ""; }
            // The accepted message and its outputs are discarded; the only effect is on the
            // counters.
            if (_messages.TryAccept(e.Source, json, out string? _, out System.Text.Json.JsonElement _)) HostMessagesAccepted++;
            else HostMessagesRejected++;
        };
        // Device, location, clipboard, file, bulk-download and window-management requests are denied;
        // every other permission keeps the default handling.
        core.PermissionRequested += (_, e) =>
        {
            // Only these kinds get Deny; the state of any other kind is left unchanged.
            if (e.PermissionKind is CoreWebView2PermissionKind.Microphone
                or CoreWebView2PermissionKind.Camera or CoreWebView2PermissionKind.Geolocation
                or CoreWebView2PermissionKind.ClipboardRead or CoreWebView2PermissionKind.MultipleAutomaticDownloads
                or CoreWebView2PermissionKind.FileReadWrite or CoreWebView2PermissionKind.WindowManagement)
                e.State = CoreWebView2PermissionState.Deny;
        };
    }

    public void CloseTab(IBrowserTab tab)
    {
        // Foreign or already-removed tabs are ignored, so a second close is a no-op and TabRemoved
        // fires once per tab.
        if (tab is not WebView2Tab real || !_tabs.Remove(real)) return;
        // The inner tab is disposed before listeners hear of the removal.
        real.Inner.Dispose();
        TabRemoved?.Invoke(this, real);
    }

    /// <summary>Mints a fresh view adapter per call: a tab may be shown in more
    /// than one presenter, but only one host is visible/foreground at a time.</summary>
    public object CreateView(IBrowserTab tab)
    {
        if (tab is not WebView2Tab real) throw new ArgumentException("Tab is not from this session.", nameof(tab));
        // A new view is made on every call; the tab's single panel moves between views.
        return new PellaRoTabView(this, real);
    }

    /// <summary>
    /// Matches by reference; it returns null for a closed tab, and the callbacks below then do
    /// nothing.
    /// </summary>
    internal WebView2Tab? Find(LiteBrowser.BrowserTab inner)
        => _tabs.FirstOrDefault(t => ReferenceEquals(t.Inner, inner));

    // --- LiteBrowser.ITabHost (forwards onto the public adapter) ---
    CoreWebView2Environment LiteBrowser.ITabHost.Environment => _env;

    void LiteBrowser.ITabHost.TabChanged(LiteBrowser.BrowserTab tab) => Find(tab)?.RaiseChanged();
    void LiteBrowser.ITabHost.TabStatus(LiteBrowser.BrowserTab tab, string message) => Find(tab)?.SetStatus(message);
    void LiteBrowser.ITabHost.TabNavigated(LiteBrowser.BrowserTab tab) => Find(tab)?.RaiseNavigated(true, null);
    /// <summary>
    /// Does nothing; page messages are counted by the WebMessageReceived handler attached in
    /// AttachPolicies.
    /// </summary>
    void LiteBrowser.ITabHost.TabWebMessage(LiteBrowser.BrowserTab tab, string json) { }

    public event EventHandler<DownloadEvent>? DownloadChanged;

    /// <summary>Every download passes the policy before it proceeds: blocked ones
    /// are cancelled, completed ones are reported with their SHA-256.</summary>
    void LiteBrowser.ITabHost.TabDownload(LiteBrowser.BrowserTab tab, CoreWebView2DownloadOperation op)
    {
        // A download from a tab that cannot be found is reported with Guid.Empty.
        Guid id = Find(tab)?.Id ?? Guid.Empty;
        (DownloadDecision decision, string reason) =
            _downloads.Evaluate(op.Uri, op.ResultFilePath, _options.DownloadFolder, (long?)op.TotalBytesToReceive);
        if (decision == DownloadDecision.Block)
        {
            // A failing cancel is swallowed; the block is reported either way.
            try { op.Cancel(); } catch { }
            DownloadChanged?.Invoke(this, Snapshot("blocked: " + reason));
            return;
        }
        // Progress is reported only now and at the end; intermediate byte counts raise no event.
        DownloadChanged?.Invoke(this, Snapshot("inprogress"));
        // The handler is async void in effect; the hash is awaited before "completed" is raised,
        // and a hashing failure still reports completion with a null hash.
        op.StateChanged += async (_, _) =>
        {
            if (op.State == CoreWebView2DownloadState.Completed)
            {
                // The hash is recorded before success is reported.
                string? sha = null;
                try { sha = await DownloadPolicy.Sha256Async(op.ResultFilePath); } catch { }
                DownloadChanged?.Invoke(this, Snapshot("completed", sha));
            }
            else if (op.State == CoreWebView2DownloadState.Interrupted)
            {
                DownloadChanged?.Invoke(this, Snapshot("interrupted: " + op.InterruptReason));
            }
        };

        // Reads the operation's live values on each call, so every snapshot carries the byte
        // counts current at that moment.
        DownloadEvent Snapshot(string state, string? sha = null)
            => new(id, op.Uri, System.IO.Path.GetFileName(op.ResultFilePath), op.ResultFilePath,
                decision, state, op.BytesReceived, (long?)op.TotalBytesToReceive, sha);
    }

    /// <summary>Window.open / target=_blank: a real new tab of the same session, sharing
    /// the environment, so an SSO popup's <c>opener</c> still works.</summary>
    public event EventHandler<PopupEvent>? PopupOpened;

    /// <summary>
    /// The popup tab is created unnavigated and is raised through TabAdded before PopupOpened; its
    /// inner tab is handed back to the opener's BrowserTab.
    /// </summary>
    async Task<LiteBrowser.BrowserTab> LiteBrowser.ITabHost.TabPopupAsync(LiteBrowser.BrowserTab opener)
    {
        WebView2Tab created = await CreateTabAsync(null);
        PopupOpened?.Invoke(this, new PopupEvent(Find(opener)?.Id ?? Guid.Empty, created.Id));
        return created.Inner;
    }

    void LiteBrowser.ITabHost.TabCloseRequested(LiteBrowser.BrowserTab tab)
    {
        // This runs inside the page's window.close(); closing the tab is posted to the parking
        // form's thread so the caller returns first and CloseTab runs as the next message.
        WebView2Tab? real = Find(tab);
        // After disposal the parking form is null and nothing is posted; CloseTab also ignores a
        // tab already closed by then.
        if (real is not null)
            _parking?.BeginInvoke(new Action(() => CloseTab(real)));
    }

    /// <summary>
    /// Always false, so no shortcut is consumed at the session level.
    /// </summary>
    bool LiteBrowser.ITabHost.TabShortcut(LiteBrowser.BrowserTab tab, System.Windows.Forms.Keys keyData) => false;

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // Iterates over a copy, because CloseTab removes entries from _tabs.
        foreach (WebView2Tab tab in _tabs.ToList()) CloseTab(tab);
        // The parking form is disposed only after every tab's view has been closed.
        _parking?.Dispose();
        _parking = null;
        // Waits up to ten seconds for the browser process; a timeout is not an error and teardown
        // continues.
        _ = await Task.WhenAny(_browserExited.Task, Task.Delay(TimeSpan.FromSeconds(10)));
        // The wipe runs on the thread pool after the process wait, and only for private profiles.
        if (Profile.IsPrivate)
            await Task.Run(Profile.TryDeletePrivateData); // best-effort private-profile wipe
    }

    /// <summary>Signaled when the shared WebView2 browser process exits -- the last tab closed
    /// (teardown is deferred until all tabs close). Tests wait on this.</summary>
    internal Task BrowserExited => _browserExited.Task;

    /// <summary>The profile's search template, for tab input normalization.</summary>
    internal string SearchTemplate => _options.SearchTemplate;

    /// <summary>The profile's home URL, for Home actions.</summary>
    internal string HomeUrl => _options.HomeUrl;

    /// <summary>The profile's navigation policy (omnibox, popups, externals).</summary>
    internal NavigationPolicy Navigation => _navigation;

    /// <summary>
    /// Lets WebView2Tab.Navigate raise the session's event, since only the declaring class can
    /// invoke it.
    /// </summary>
    internal void RaiseBlocked(NavigationBlockedEvent e)
        => NavigationBlocked?.Invoke(this, e);

    /// <summary>Reports a navigation or external launch the policy stopped.</summary>
    public event EventHandler<NavigationBlockedEvent>? NavigationBlocked;
}

/// <summary>One WebView2 tab presented as an <see cref="IBrowserTab"/>.</summary>
public sealed class WebView2Tab : IBrowserTab
{
    /// <summary>
    /// A new identity for each tab; events and downloads use it to refer to the tab.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public string Status { get; private set; } = "";

    internal WebView2Tab(WebView2Session session, LiteBrowser.BrowserTab inner)
    {
        _session = session;
        Inner = inner;
    }

    internal LiteBrowser.BrowserTab Inner { get; }

    private readonly WebView2Session _session;

    public string Title => Inner.Title;
    public string Url => Inner.Url;
    public bool IsLoading => Inner.IsLoading;
    public bool CanGoBack => Inner.CanGoBack;
    public bool CanGoForward => Inner.CanGoForward;
    /// <summary>
    /// True only once the WebView and its core exist.
    /// </summary>
    public bool IsInitialized => Inner.WebView?.CoreWebView2 is not null;
    public CoreWebView2? Core => Inner.WebView?.CoreWebView2;

    public event EventHandler? Changed;
    public event EventHandler<NavigationResult>? NavigationCompleted;

    /// <summary>
    /// Normalizes the input with the session's search template, then applies the same check as
    /// NavigationStarting; blocked input raises NavigationBlocked and never reaches the inner tab.
    /// </summary>
    public void Navigate(string input)
    {
        string normalized = LiteBrowser.BrowserTab.NormalizeInput(input, _session.SearchTemplate);
        (NavigationVerdict verdict, string reason) = _session.Navigation.Evaluate(normalized);
        if (verdict != NavigationVerdict.Allow && !_session.Navigation.IsInternal(normalized))
        {
            _session.RaiseBlocked(new NavigationBlockedEvent(Id, normalized, verdict, reason));
            return;
        }
        Inner.Navigate(normalized, _session.SearchTemplate);
    }
    public void GoBack() => Inner.GoBack();
    public void GoForward() => Inner.GoForward();
    public void Reload() => Inner.Reload();
    public void Stop() => Inner.Stop();
    /// <summary>
    /// Home navigation also passes the navigation policy.
    /// </summary>
    public void GoHome() => Navigate(_session.HomeUrl);

    internal void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
    internal void SetStatus(string message)
    {
        // Load failures (e.g. TLS errors) surface through the status line; report them as a
        // failed navigation so shells can paint the fallback page promptly.
        Status = message;
        // An ordinal prefix match; such a status raises a failed NavigationCompleted first, then
        // Changed.
        if (message.StartsWith("Couldn't load page", StringComparison.Ordinal))
            RaiseNavigated(false, message);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reports the tab's URL as it is when the call is made.
    /// </summary>
    internal void RaiseNavigated(bool ok, string? error)
        => NavigationCompleted?.Invoke(this, new NavigationResult(Url, ok, error));
}
