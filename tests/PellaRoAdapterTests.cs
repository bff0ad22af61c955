/*
 * Runs the PellaRo browser adapter for the WebView2 engine against a small HTTP site on loopback,
 * checking tabs, navigation, history, blocked schemes, downloads, consented page capture and
 * private-profile cleanup. PellaRoSite is a class fixture, so one site serves every test, while
 * each test instance gets fresh profile storage and a fresh download folder. Tests open a session
 * through OpenAsync, which points home, search and downloads at the site and those folders. They
 * then poll with Until, because the engine reports changes through events and properties that
 * update later.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using PellaRo.Core;
using PellaRo.Core.AIIntegration;
using PellaRo.Core.Downloads;
using PellaRo.Core.Navigation;
using PellaRo.Core.Profiles;
using PellaRo.Platform.Windows;

namespace TaltaTia.Tests;

/// <summary>A loopback web site: a home page, a search page, a second page and two downloads.</summary>
public sealed class PellaRoSite : IDisposable
{
    /// <summary>
    /// These bytes are served as setup.exe, and the download test compares its hash with them.
    /// </summary>
    public static readonly byte[] Setup = Encoding.ASCII.GetBytes("MZ not really a program");
    private readonly HttpListener _listener = new();

    public PellaRoSite()
    {
        // A TcpListener on port 0 lets the system pick a free port, which is released and then
        // given to HttpListener as the site's root.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Root);
        _listener.Start();
        // The serving loop runs in the background for as long as the fixture lives.
        _ = Task.Run(ServeAsync);
    }

    public string Root { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext c;
            // GetContextAsync throws once the listener is closed, which ends the loop quietly.
            try { c = await _listener.GetContextAsync(); } catch { return; }
            byte[] body;
            // setup.exe is sent as an octet-stream attachment so the browser treats it as a
            // download. Every other path is a small HTML page whose title names it, and the search
            // page echoes the q parameter.
            if (c.Request.Url!.AbsolutePath == "/setup.exe")
            {
                c.Response.ContentType = "application/octet-stream";
                c.Response.AddHeader("Content-Disposition", "attachment; filename=setup.exe");
                body = Setup;
            }
            else
            {
                var title = c.Request.Url.AbsolutePath switch
                {
                    "/search" => "Search: " + c.Request.QueryString["q"],
                    "/two" => "Two",
                    _ => "Home",
                };
                c.Response.ContentType = "text/html; charset=utf-8";
                body = Encoding.UTF8.GetBytes($"<html><head><title>{title}</title></head><body><p>Welcome to {title}</p></body></html>");
            }
            // Setting the length before writing lets the response go out with a fixed size rather
            // than chunked.
            c.Response.ContentLength64 = body.Length;
            await c.Response.OutputStream.WriteAsync(body);
            c.Response.Close();
        }
    }

    /// <summary>
    /// Closing the listener also ends the serving loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}

public class PellaRoAdapterTests(PellaRoSite site) : IClassFixture<PellaRoSite>
{
    /// <summary>
    /// Created per test instance, so each test starts with empty profile storage and an empty
    /// download folder.
    /// </summary>
    private readonly PellaRoStorage _storage = new(Directory.CreateTempSubdirectory().FullName);
    private readonly string _downloads = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Asserts that the WebView2 runtime is available, then opens a session on the persistent
    /// Default profile unless a profile is given. Home is the site's home page, typed words go to
    /// its search page, and downloads land in _downloads.
    /// </summary>
    private async Task<IBrowserSession> OpenAsync(BrowserProfile? profile = null)
    {
        IBrowserEngine engine = new WebView2Engine();
        Assert.True(engine.CheckRuntime().IsAvailable);
        return await engine.CreateSessionAsync(profile ?? BrowserProfile.Persistent(_storage, "Default"), new BrowserSessionOptions
        {
            HomeUrl = site.Root + "home",
            SearchTemplate = site.Root + "search?q=",
            DownloadFolder = _downloads,
        });
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls every 25 ms up to 400 times, about ten seconds, then asserts once more.
        for (var i = 0; i < 400 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task NewTabOpensHomeAndReportsTitleAndUrl()
    {
        await using var session = await OpenAsync();
        var added = new List<IBrowserTab>();
        session.TabAdded += (_, t) => added.Add(t);
        var tab = await session.NewTabAsync();
        await Until(() => tab.Title == "Home" && !tab.IsLoading);
        Assert.Equal(site.Root + "home", tab.Url);
        // TabAdded fired once for the new tab, and Tabs holds only that tab.
        Assert.Equal([tab], added);
        Assert.Equal([tab], session.Tabs);
    }

    [Fact]
    public async Task TypedWordsBecomeASearch()
    {
        await using var session = await OpenAsync();
        var tab = await session.NewTabAsync();
        // Text that is not a URL becomes a search, with the space encoded as %20 in the query.
        tab.Navigate("pella ro");
        await Until(() => tab.Title == "Search: pella ro");
        Assert.Equal(site.Root + "search?q=pella%20ro", tab.Url);
    }

    [Fact]
    public async Task BackAndForwardWalkTheHistory()
    {
        await using var session = await OpenAsync();
        var tab = await session.NewTabAsync();
        await Until(() => tab.Title == "Home");
        tab.Navigate(site.Root + "two");
        // CanGoBack and CanGoForward follow the history, so each step waits for both the title and
        // the flag.
        await Until(() => tab.Title == "Two" && tab.CanGoBack);
        tab.GoBack();
        await Until(() => tab.Title == "Home" && tab.CanGoForward);
        tab.GoForward();
        await Until(() => tab.Title == "Two" && !tab.CanGoForward);
    }

    [Fact]
    public async Task AFailedLoadIsReportedInTheStatus()
    {
        await using var session = await OpenAsync();
        var tab = await session.NewTabAsync();
        await Until(() => tab.Title == "Home");
        var results = new List<NavigationResult>();
        tab.NavigationCompleted += (_, r) => results.Add(r);
        // A listener opened on a free port and then stopped leaves a port nothing listens on, so
        // the load fails; the result reports failure and the tab's Status starts with the failure
        // text.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        tab.Navigate($"http://127.0.0.1:{port}/");
        await Until(() => results.Count > 0);
        Assert.False(results[0].IsSuccess);
        Assert.StartsWith("Couldn't load page", tab.Status);
    }

    [Fact]
    public async Task AnExternalSchemeIsBlockedAndReported()
    {
        await using var session = await OpenAsync();
        var blocked = new List<NavigationBlockedEvent>();
        session.NavigationBlocked += (_, e) => blocked.Add(e);
        var tab = await session.NewTabAsync();
        await Until(() => tab.Title == "Home");
        tab.Navigate("mailto:someone@example.com");
        // Assert.Single runs right after Navigate with no wait, so NavigationBlocked has to be
        // raised during that call; the tab stays on its home URL.
        var e = Assert.Single(blocked);
        Assert.Equal((tab.Id, NavigationVerdict.DeniedProtocol), (e.TabId, e.Verdict));
        Assert.Equal(site.Root + "home", tab.Url);
    }

    [Fact]
    public async Task ADownloadIsDecidedAndHashedWhenComplete()
    {
        await using var session = await OpenAsync();
        var events = new List<DownloadEvent>();
        // The list is locked because download events can arrive on another thread.
        session.DownloadChanged += (_, e) => { lock (events) events.Add(e); };
        var tab = await session.NewTabAsync();
        await Until(() => tab.Title == "Home");
        tab.Navigate(site.Root + "setup.exe");
        await Until(() => { lock (events) return events.Any(e => e.State == "completed"); });
        // There are exactly two events, in progress and then completed. The last one carries the
        // open-warning decision for the .exe, the file name, the tab's id, the path in the
        // download folder and the lowercase SHA-256 of the served bytes.
        Assert.Equal(["inprogress", "completed"], events.Select(e => e.State));
        var done = events[^1];
        Assert.Equal((DownloadDecision.NeedsOpenWarning, "setup.exe", tab.Id), (done.Decision, done.FileName, done.TabId));
        Assert.Equal(Path.Combine(_downloads, "setup.exe"), done.ResultPath);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(PellaRoSite.Setup)), done.Sha256);
    }

    [Fact]
    public async Task ClosingATabRemovesItOnce()
    {
        await using var session = await OpenAsync();
        var removed = new List<IBrowserTab>();
        session.TabRemoved += (_, t) => removed.Add(t);
        var tab = await session.NewTabAsync();
        // Closing the same tab a second time raises no further event and does not throw.
        session.CloseTab(tab);
        session.CloseTab(tab);
        Assert.Equal([tab], removed);
        Assert.Empty(session.Tabs);
    }

    [Fact]
    public async Task PageTextIsCapturedOnlyWithThatTabsConsent()
    {
        await using var session = await OpenAsync();
        var tab = await session.NewTabAsync();
        await Until(() => tab.Title == "Home");
        IPageContextSource source = new WebView2PageContextSource();
        // Consent is built from a user action for this tab's id; consent for a random other id
        // makes CaptureAsync throw UnauthorizedAccessException instead of returning the text.
        var page = await source.CaptureAsync(tab, PageContextKind.PageText, UserConsent.FromUserAction(tab.Id, null));
        Assert.Equal((site.Root + "home", "Home"), (page.Url, page.Title));
        Assert.Contains("Welcome to Home", page.Text);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            source.CaptureAsync(tab, PageContextKind.PageText, UserConsent.FromUserAction(Guid.NewGuid(), null)));
    }

    [Fact]
    public async Task APrivateProfilesDataIsWipedOnDispose()
    {
        // A private profile's data folder exists while the session is open and is gone after
        // DisposeAsync; the session is disposed by hand so the check can follow it.
        var profile = BrowserProfile.Private(_storage);
        var session = await OpenAsync(profile);
        var tab = await session.NewTabAsync();
        await Until(() => tab.Title == "Home");
        Assert.True(Directory.Exists(profile.DataFolder));
        await session.DisposeAsync();
        Assert.False(Directory.Exists(profile.DataFolder));
    }
}
