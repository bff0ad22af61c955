// Stand-in for the Microsoft.Web.WebView2.WinForms.WebView2 control (the Edge WebView2 runtime and
// WinForms exist only on Windows). It hosts a stand-in CoreWebView2 and draws nothing; disposing the
// control closes its CoreWebView2.
#nullable disable
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : System.Windows.Forms.Control
{
    private Task _initialization;
    private CoreWebView2Environment _environment;
    private Uri _pendingSource;

    /// <summary>Null until EnsureCoreWebView2Async completes, as with the real control.</summary>
    public CoreWebView2 CoreWebView2 { get; private set; }

    /// <summary>Creates the CoreWebView2 once, on the given environment or a default one.</summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        if (_initialization is not null)
        {
            if (environment is not null && !ReferenceEquals(environment, _environment))
                throw new ArgumentException("WebView2 was already initialized with a different CoreWebView2Environment.", nameof(environment));
            return _initialization;
        }
        _environment = environment;
        return _initialization = InitializeAsync(environment);
    }

    private async Task InitializeAsync(CoreWebView2Environment environment)
    {
        environment ??= await CoreWebView2Environment.CreateAsync();
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        CoreWebView2 = new CoreWebView2(environment);
        if (_pendingSource is not null) CoreWebView2.Navigate(_pendingSource.AbsoluteUri);
    }

    /// <summary>Setting it navigates, initializing the control first when needed.</summary>
    public Uri Source
    {
        get => CoreWebView2 is { } core ? new Uri(core.Source) : _pendingSource;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (CoreWebView2 is { } core) core.Navigate(value.AbsoluteUri);
            else
            {
                _pendingSource = value;
                _ = EnsureCoreWebView2Async();
            }
        }
    }

    public void NavigateToString(string htmlContent)
        => (CoreWebView2 ?? throw new InvalidOperationException("The instance of CoreWebView2 is uninitialized."))
            .NavigateToString(htmlContent);

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Close();
        base.Dispose(disposing);
    }
}
