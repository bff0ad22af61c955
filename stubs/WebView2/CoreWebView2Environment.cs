// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2Environment (the Edge WebView2 runtime exists
// only on Windows). Creating one creates its user data folder; it holds the profile and one HTTP client
// with the cookies its web views share, and reports "browser process exit" once its last web view closes.
#nullable disable
using System.Net;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    private readonly SynchronizationContext _context = SynchronizationContext.Current;
    private int _liveViews;

    private CoreWebView2Environment()
    {
        Http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false, // each redirect is a navigation step of its own
            AutomaticDecompression = DecompressionMethods.All,
            CookieContainer = new CookieContainer(),
        });
        Http.DefaultRequestHeaders.UserAgent.ParseAdd($"Mozilla/5.0 WebView2StandIn/{BrowserVersion}");
    }

    private static string BrowserVersion => typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();

    /// <summary>The stand-in's own version; it is always available.</summary>
    public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        => BrowserVersion + " (stand-in)";

    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
        string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
    {
        // Like the runtime, the default data folder sits beside the executable.
        userDataFolder ??= Path.Combine(AppContext.BaseDirectory,
            Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "app") + ".WebView2");
        Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }

    public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode,
        string ReasonPhrase, string Headers)
        => new();

    internal HttpClient Http { get; }
    internal CoreWebView2Profile Profile { get; } = new();

    internal void ViewOpened() => Interlocked.Increment(ref _liveViews);

    /// <summary>When the last web view closes, the "browser process" exits, reported asynchronously.</summary>
    internal void ViewClosed()
    {
        if (Interlocked.Decrement(ref _liveViews) != 0) return;
        void Raise(object _) => BrowserProcessExited?.Invoke(this, new CoreWebView2BrowserProcessExitedEventArgs());
        if (_context is not null) _context.Post(Raise, null);
        else ThreadPool.QueueUserWorkItem(Raise);
    }
}
