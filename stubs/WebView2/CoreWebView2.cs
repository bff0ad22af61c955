// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2 (the Edge WebView2 runtime exists only on
// Windows). It loads http/https pages with HttpClient (and file: URIs from disk), keeps back/forward
// history, the source and the document title, raises the navigation events, hands non-page responses
// to DownloadStarting and other URI schemes to LaunchingExternalUriScheme. It runs no JavaScript and draws nothing:
// ExecuteScriptAsync answers only the page-text and selection scripts, from the loaded document.
#nullable disable
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    /// <summary>One history entry; Html is set for pages made by NavigateToString.</summary>
    private sealed record Entry(string Uri, string Html);

    private const RegexOptions Markup = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private static readonly JsonSerializerOptions ScriptJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly List<Entry> _history = [];
    private int _index = -1;
    private string _html = "";
    private ulong _lastNavigationId;
    private CancellationTokenSource _loading;
    private bool _closed;

    internal CoreWebView2(CoreWebView2Environment environment)
    {
        Environment = environment;
        environment.ViewOpened();
    }

    internal CoreWebView2Environment Environment { get; }
    public CoreWebView2Profile Profile => Environment.Profile;
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = "about:blank";
    public bool CanGoBack => _index > 0;
    public bool CanGoForward => _index < _history.Count - 1;
    public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel { get; set; }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
    public event EventHandler<CoreWebView2ContentLoadingEventArgs> ContentLoading;
    public event EventHandler<object> HistoryChanged;
    public event EventHandler<object> DocumentTitleChanged;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
    // Never raised here: the stand-in runs no page script, opens no windows, asks for no permissions
    // and intercepts no sub-resources.
#pragma warning disable CS0067
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<object> WindowCloseRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
#pragma warning restore CS0067

    public void Navigate(string uri)
    {
        ThrowIfClosed();
        if (!System.Uri.TryCreate(uri, UriKind.Absolute, out Uri target))
            throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
        _ = NavigateAsync(new Entry(target.AbsoluteUri, null), null);
    }

    public void NavigateToString(string htmlContent)
    {
        ThrowIfClosed();
        _ = NavigateAsync(new Entry("about:blank", htmlContent ?? ""), null);
    }

    public void GoBack()
    {
        ThrowIfClosed();
        if (CanGoBack) _ = NavigateAsync(_history[_index - 1], _index - 1);
    }

    public void GoForward()
    {
        ThrowIfClosed();
        if (CanGoForward) _ = NavigateAsync(_history[_index + 1], _index + 1);
    }

    public void Reload()
    {
        ThrowIfClosed();
        if (_index >= 0) _ = NavigateAsync(_history[_index], _index);
    }

    /// <summary>Accepted to no effect: the stand-in loads no sub-resources to filter.</summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) => ThrowIfClosed();

    /// <summary>Stops the navigation under way; it completes as cancelled.</summary>
    public void Stop() => _loading?.Cancel();

    /// <summary>
    /// Runs no JavaScript. A script reading the page text (innerText/textContent) gets the loaded
    /// document's visible text and one reading the selection gets "" (nothing can be selected here),
    /// each JSON-encoded as the runtime returns them; any other script yields "null" (undefined).
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        ThrowIfClosed();
        string result = javaScript.Contains("getSelection", StringComparison.Ordinal) ? ""
            : javaScript.Contains("innerText", StringComparison.Ordinal) || javaScript.Contains("textContent", StringComparison.Ordinal)
                ? VisibleText(_html)
                : null;
        return Task.FromResult(result is null ? "null" : JsonSerializer.Serialize(result, ScriptJson));
    }

    internal void Close()
    {
        if (_closed) return;
        _closed = true;
        _loading?.Cancel();
        Environment.ViewClosed();
    }

    private void ThrowIfClosed()
    {
        if (_closed) throw new InvalidOperationException("CoreWebView2 members cannot be accessed after the WebView2 control is disposed.");
    }

    private static bool IsWebScheme(string uri) => new Uri(uri).Scheme is "http" or "https" or "about" or "file";

    /// <summary>
    /// One navigation: NavigationStarting (again for each redirect; a cancel stops the load), then
    /// for a page SourceChanged, ContentLoading, HistoryChanged, DocumentTitleChanged and
    /// NavigationCompleted; a download completes the navigation as aborted and goes to DownloadStarting.
    /// </summary>
    private async Task NavigateAsync(Entry entry, int? historyIndex)
    {
        await Task.Yield(); // as with the runtime, the events come after the call that started the navigation
        if (_closed) return;
        if (!IsWebScheme(entry.Uri))
        {
            LaunchExternal(entry.Uri);
            return;
        }
        _loading?.Cancel();
        CancellationTokenSource cts = _loading = new CancellationTokenSource();
        ulong id = ++_lastNavigationId;
        string uri = entry.Uri;
        int status = 0;
        HttpResponseMessage response = null;
        try
        {
            for (int hop = 0; ; hop++)
            {
                string shown = entry.Html is null ? uri
                    : "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(entry.Html));
                CoreWebView2NavigationStartingEventArgs starting = new(shown);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel || cts.IsCancellationRequested)
                {
                    Complete(false, CoreWebView2WebErrorStatus.OperationCanceled);
                    return;
                }
                if (new Uri(uri).Scheme is "about" or "file") break;
                using HttpRequestMessage request = new(HttpMethod.Get, uri);
                request.Headers.Accept.ParseAdd("text/html,application/xhtml+xml,*/*;q=0.8");
                response = await Environment.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                status = (int)response.StatusCode;
                if (status is < 300 or >= 400 || response.Headers.Location is null) break;
                uri = new Uri(new Uri(uri), response.Headers.Location).AbsoluteUri;
                response.Dispose();
                response = null;
                if (hop == 20 || new Uri(uri).Scheme is "about" or "file")
                {
                    Fail(id, uri, historyIndex, CoreWebView2WebErrorStatus.RedirectFailed);
                    return;
                }
                if (!IsWebScheme(uri))
                {
                    Complete(false, CoreWebView2WebErrorStatus.OperationCanceled);
                    LaunchExternal(uri);
                    return;
                }
            }
            if (response is not null && IsDownload(response))
            {
                // As the runtime does, a navigation that turns into a download ends aborted.
                Complete(false, CoreWebView2WebErrorStatus.ConnectionAborted);
            }
            else
            {
                string html = entry.Html ?? (response is null ? LocalDocument(uri) : await ReadDocumentAsync(response, cts.Token));
                cts.Token.ThrowIfCancellationRequested();
                Commit(id, entry with { Uri = uri }, html, historyIndex, errorPage: false);
                Complete(status < 400, CoreWebView2WebErrorStatus.Unknown);
                response?.Dispose();
                return;
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            response?.Dispose();
            Complete(false, CoreWebView2WebErrorStatus.OperationCanceled);
            return;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            response?.Dispose();
            Fail(id, uri, historyIndex, ErrorStatus(e));
            return;
        }
        finally
        {
            if (_loading == cts) _loading = null;
        }
        await DownloadAsync(uri, response);
    }

    /// <summary>about: pages are blank; a file is read like a served one of its type.</summary>
    private static string LocalDocument(string uri)
    {
        Uri target = new(uri);
        if (!target.IsFile) return "";
        string path = target.LocalPath;
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" or ".htm" or ".xhtml" => File.ReadAllText(path),
            ".txt" => "<pre>" + WebUtility.HtmlEncode(File.ReadAllText(path)) + "</pre>",
            _ => File.Exists(path) ? "" : throw new FileNotFoundException(null, path),
        };
    }

    /// <summary>HTML as served; other text as the runtime shows it, in a pre block; media has no page text.</summary>
    private static async Task<string> ReadDocumentAsync(HttpResponseMessage response, CancellationToken ct)
    {
        string media = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant();
        if (media is null or "text/html" or "application/xhtml+xml") return await response.Content.ReadAsStringAsync(ct);
        if (media.StartsWith("text/", StringComparison.Ordinal))
            return "<pre>" + WebUtility.HtmlEncode(await response.Content.ReadAsStringAsync(ct)) + "</pre>";
        return "";
    }

    private static CoreWebView2WebErrorStatus ErrorStatus(Exception e) => e switch
    {
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => CoreWebView2WebErrorStatus.HostNameNotResolved,
        HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError } => CoreWebView2WebErrorStatus.CannotConnect,
        HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => CoreWebView2WebErrorStatus.CertificateIsInvalid,
        HttpRequestException { HttpRequestError: HttpRequestError.InvalidResponse } => CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse,
        FileNotFoundException or DirectoryNotFoundException => CoreWebView2WebErrorStatus.Unknown,
        HttpRequestException or IOException => CoreWebView2WebErrorStatus.ConnectionReset,
        OperationCanceledException => CoreWebView2WebErrorStatus.Timeout, // HttpClient.Timeout elapsed
        _ => CoreWebView2WebErrorStatus.UnexpectedError,
    };

    /// <summary>A failed load shows an (empty) error page at the URI, as the runtime does.</summary>
    private void Fail(ulong id, string uri, int? historyIndex, CoreWebView2WebErrorStatus status)
    {
        if (_closed || id != _lastNavigationId) return;
        Commit(id, new Entry(uri, null), "", historyIndex, errorPage: true);
        Complete(false, status);
    }

    private void Commit(ulong id, Entry entry, string html, int? historyIndex, bool errorPage)
    {
        if (_closed || id != _lastNavigationId) return;
        if (historyIndex is int index) _index = index;
        else
        {
            _history.RemoveRange(_index + 1, _history.Count - _index - 1);
            _index = _history.Count;
            _history.Add(entry);
        }
        _history[_index] = entry;
        _html = html;
        if (Source != entry.Uri)
        {
            Source = entry.Uri;
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
        }
        ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs(errorPage));
        HistoryChanged?.Invoke(this, null);
        Uri target = new(entry.Uri);
        string title = (errorPage ? null : Title(html))
            ?? (target.IsFile ? Path.GetFileName(target.LocalPath) : errorPage ? target.Host : Regex.Replace(entry.Uri, "^https?://", ""));
        if (title != DocumentTitle)
        {
            DocumentTitle = title;
            DocumentTitleChanged?.Invoke(this, null);
        }
    }

    private void Complete(bool ok, CoreWebView2WebErrorStatus status)
    {
        if (!_closed) NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, status));
    }

    /// <summary>Offers the URI to the handlers; if none cancels, there is still no application here to launch.</summary>
    private void LaunchExternal(string uri)
        => LaunchingExternalUriScheme?.Invoke(this, new CoreWebView2LaunchingExternalUriSchemeEventArgs(uri));

    /// <summary>
    /// A response that is no page: an attachment, or a type the runtime does not show itself (it
    /// shows HTML, text, images, audio, video and PDF).
    /// </summary>
    private static bool IsDownload(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode) return false;
        if (string.Equals(response.Content.Headers.ContentDisposition?.DispositionType, "attachment", StringComparison.OrdinalIgnoreCase))
            return true;
        string media = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant();
        return media is not (null or "application/xhtml+xml" or "application/pdf")
            && media.Split('/')[0] is not ("text" or "image" or "audio" or "video");
    }

    private async Task DownloadAsync(string uri, HttpResponseMessage response)
    {
        CoreWebView2DownloadOperation operation = new(uri, response, DownloadPath(uri, response));
        CoreWebView2DownloadStartingEventArgs args = new(operation);
        DownloadStarting?.Invoke(this, args);
        if (args.Cancel || _closed)
        {
            response.Dispose();
            return;
        }
        operation.ResultFilePath = args.ResultFilePath;
        await operation.RunAsync();
    }

    /// <summary>The download folder plus the served or URI file name, numbered if the name is taken.</summary>
    private string DownloadPath(string uri, HttpResponseMessage response)
    {
        var disposition = response.Content.Headers.ContentDisposition;
        string name = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"');
        if (string.IsNullOrWhiteSpace(name)) name = WebUtility.UrlDecode(new Uri(uri).Segments[^1]).Trim('/');
        name = Regex.Replace(name, @"[\\/:*?""<>|\x00-\x1f]", "_").Trim(' ', '.');
        if (name.Length == 0) name = "download";
        string folder = Profile.DefaultDownloadFolderPath;
        string path = Path.Combine(folder, name);
        for (int n = 1; File.Exists(path); n++)
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
        return path;
    }

    private static string Title(string html)
    {
        Match match = Regex.Match(html, @"<title\b[^>]*>(.*?)</title\s*>", Markup);
        string title = match.Success ? Regex.Replace(WebUtility.HtmlDecode(match.Groups[1].Value), @"\s+", " ").Trim() : "";
        return title.Length > 0 ? title : null;
    }

    /// <summary>The text a reader sees in the body: no scripts, styles or comments; blocks on lines of their own.</summary>
    private static string VisibleText(string html)
    {
        Match body = Regex.Match(html, @"<body\b[^>]*>(.*?)(?:</body\s*>|$)", Markup);
        string text = body.Success ? body.Groups[1].Value : html;
        text = Regex.Replace(text, @"<!--.*?-->|<(script|style|noscript|template|head|title|svg)\b.*?</\1\s*>", "", Markup);
        text = Regex.Replace(text, @"<br\s*/?>|</?(?:p|div|li|ul|ol|h[1-6]|tr|table|section|article|header|footer|nav|main|aside|pre|blockquote|form|hr|dl|dt|dd|figure|figcaption)\b[^>]*>", "\n", Markup);
        text = Regex.Replace(text, @"</?(?:td|th)\b[^>]*>", " ", Markup);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "", Markup));
        IEnumerable<string> lines = text.Split('\n')
            .Select(line => Regex.Replace(line, @"[\s\u00a0]+", " ").Trim())
            .Where(line => line.Length > 0);
        return string.Join("\n", lines);
    }
}
