// Stand-in for the Microsoft.Web.WebView2.Core event arguments, enums and small types the browser
// adapter uses (the Edge WebView2 runtime exists only on Windows). Names, namespaces and signatures
// follow the WebView2 SDK; like the SDK, this API carries no nullable annotations.
#nullable disable
namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException : Exception
{
    public WebView2RuntimeNotFoundException() { }
    public WebView2RuntimeNotFoundException(string message) : base(message) { }
    public WebView2RuntimeNotFoundException(Exception inner) : base(null, inner) { }
    public WebView2RuntimeNotFoundException(string message, Exception inner) : base(message, inner) { }
}

public class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
        string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
    {
        AdditionalBrowserArguments = additionalBrowserArguments;
        Language = language;
        TargetCompatibleBrowserVersion = targetCompatibleBrowserVersion;
        AllowSingleSignOnUsingOSPrimaryAccount = allowSingleSignOnUsingOSPrimaryAccount;
    }

    public string AdditionalBrowserArguments { get; set; }
    /// <summary>Sent as the Accept-Language of page requests.</summary>
    public string Language { get; set; }
    public string TargetCompatibleBrowserVersion { get; set; }
    public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
}

/// <summary>Holds back the engine until the handler that took it calls Complete.</summary>
public class CoreWebView2Deferral : IDisposable
{
    private readonly TaskCompletionSource _done;
    internal CoreWebView2Deferral(TaskCompletionSource done) => _done = done;
    public void Complete() => _done.TrySetResult();
    public void Dispose() { }
}

/// <summary>The deferrals handed out by one event's arguments.</summary>
internal sealed class Deferrals
{
    private readonly List<Task> _pending = [];

    public CoreWebView2Deferral Take()
    {
        TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pending) _pending.Add(done.Task);
        return new CoreWebView2Deferral(done);
    }

    public Task WhenCompleted()
    {
        lock (_pending) return Task.WhenAll(_pending.ToArray());
    }
}

public class CoreWebView2Profile
{
    internal CoreWebView2Profile(string profilePath) => ProfilePath = profilePath;

    public string ProfileName => "Default";
    public string ProfilePath { get; }
    public string DefaultDownloadFolderPath { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri, ulong id, bool isRedirected)
        => (Uri, NavigationId, IsRedirected) = (uri, id, isRedirected);

    public string Uri { get; }
    public ulong NavigationId { get; }
    public bool IsRedirected { get; }
    public bool IsUserInitiated => false;
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(ulong id, bool ok, CoreWebView2WebErrorStatus status, int httpStatus)
        => (NavigationId, IsSuccess, WebErrorStatus, HttpStatusCode) = (id, ok, status, httpStatus);

    public ulong NavigationId { get; }
    public bool IsSuccess { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    public int HttpStatusCode { get; }
}

public class CoreWebView2SourceChangedEventArgs : EventArgs
{
    internal CoreWebView2SourceChangedEventArgs(bool isNewDocument) => IsNewDocument = isNewDocument;
    public bool IsNewDocument { get; }
}

public class CoreWebView2ContentLoadingEventArgs : EventArgs
{
    internal CoreWebView2ContentLoadingEventArgs(ulong id, bool isErrorPage) => (NavigationId, IsErrorPage) = (id, isErrorPage);
    public ulong NavigationId { get; }
    public bool IsErrorPage { get; }
}

public class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    internal readonly Deferrals Deferrals = new();

    internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation)
        => (DownloadOperation, ResultFilePath) = (operation, operation.ResultFilePath);

    public CoreWebView2DownloadOperation DownloadOperation { get; }
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
    public string ResultFilePath { get; set; }
    public CoreWebView2Deferral GetDeferral() => Deferrals.Take();
}

public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
{
    internal readonly Deferrals Deferrals = new();

    internal CoreWebView2LaunchingExternalUriSchemeEventArgs(string uri, string initiatingOrigin)
        => (Uri, InitiatingOrigin) = (uri, initiatingOrigin);

    public string Uri { get; }
    public string InitiatingOrigin { get; }
    public bool IsUserInitiated => false;
    public bool Cancel { get; set; }
    public CoreWebView2Deferral GetDeferral() => Deferrals.Take();
}

// The arguments below belong to events that never fire in the stand-in: it runs no page script,
// opens no windows, requests no permissions and intercepts no sub-resources.

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    private CoreWebView2NewWindowRequestedEventArgs() { }
    public string Uri { get; }
    public bool IsUserInitiated { get; }
    public CoreWebView2 NewWindow { get; set; }
    public bool Handled { get; set; }
    public CoreWebView2Deferral GetDeferral() => new Deferrals().Take();
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private CoreWebView2WebMessageReceivedEventArgs() { }
    public string Source { get; }
    public string WebMessageAsJson { get; }
    public string TryGetWebMessageAsString() => throw new ArgumentException("The message is not a string.");
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    private CoreWebView2PermissionRequestedEventArgs() { }
    public string Uri { get; }
    public CoreWebView2PermissionKind PermissionKind { get; }
    public bool IsUserInitiated { get; }
    public CoreWebView2PermissionState State { get; set; }
    public bool Handled { get; set; }
    public CoreWebView2Deferral GetDeferral() => new Deferrals().Take();
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    private CoreWebView2WebResourceRequestedEventArgs() { }
    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceContext ResourceContext { get; }
    public CoreWebView2WebResourceResponse Response { get; set; }
    public CoreWebView2Deferral GetDeferral() => new Deferrals().Take();
}

public class CoreWebView2WebResourceRequest
{
    private CoreWebView2WebResourceRequest() { }
    public string Uri { get; set; }
    public string Method { get; set; }
}

public class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase)
        => (Content, StatusCode, ReasonPhrase) = (content, statusCode, reasonPhrase);

    public Stream Content { get; set; }
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; }
}

public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs
{
    internal CoreWebView2BrowserProcessExitedEventArgs() { }
    public CoreWebView2BrowserProcessExitKind BrowserProcessExitKind => CoreWebView2BrowserProcessExitKind.Normal;
    /// <summary>The stand-in runs no browser process, so the id is its own.</summary>
    public uint BrowserProcessId => (uint)Environment.ProcessId;
}

public class CoreWebView2InitializationCompletedEventArgs : EventArgs
{
    public CoreWebView2InitializationCompletedEventArgs(Exception ex = null) => InitializationException = ex;
    public bool IsSuccess => InitializationException is null;
    public Exception InitializationException { get; }
}

public enum CoreWebView2BrowserProcessExitKind
{
    Normal = 0,
    Failed = 1,
}

public enum CoreWebView2MemoryUsageTargetLevel
{
    Normal = 0,
    Low = 1,
}

public enum CoreWebView2DownloadState
{
    InProgress = 0,
    Interrupted = 1,
    Completed = 2,
}

public enum CoreWebView2DownloadInterruptReason
{
    None = 0,
    FileFailed = 1,
    NetworkFailed = 12,
    NetworkTimeout = 13,
    ServerFailed = 17,
    UserCanceled = 26,
}

public enum CoreWebView2WebErrorStatus
{
    Unknown = 0,
    CertificateCommonNameIsIncorrect = 1,
    CertificateExpired = 2,
    ClientCertificateContainsErrors = 3,
    CertificateRevoked = 4,
    CertificateIsInvalid = 5,
    ServerUnreachable = 6,
    Timeout = 7,
    ErrorHttpInvalidServerResponse = 8,
    ConnectionAborted = 9,
    ConnectionReset = 10,
    Disconnected = 11,
    CannotConnect = 12,
    HostNameNotResolved = 13,
    OperationCanceled = 14,
    RedirectFailed = 15,
    UnexpectedError = 16,
    ValidAuthenticationCredentialsRequired = 17,
    ValidProxyAuthenticationRequired = 18,
}

public enum CoreWebView2PermissionKind
{
    UnknownPermission = 0,
    Microphone = 1,
    Camera = 2,
    Geolocation = 3,
    Notifications = 4,
    OtherSensors = 5,
    ClipboardRead = 6,
    MultipleAutomaticDownloads = 7,
    FileReadWrite = 8,
    Autoplay = 9,
    LocalFonts = 10,
    MidiSystemExclusiveMessages = 11,
    WindowManagement = 12,
    PersistentStorage = 13,
}

public enum CoreWebView2PermissionState
{
    Default = 0,
    Allow = 1,
    Deny = 2,
}

public enum CoreWebView2WebResourceContext
{
    All = 0,
    Document = 1,
    Stylesheet = 2,
    Image = 3,
    Media = 4,
    Font = 5,
    Script = 6,
    XmlHttpRequest = 7,
    Fetch = 8,
    TextTrack = 9,
    EventSource = 10,
    Websocket = 11,
    Manifest = 12,
    SignedExchange = 13,
    Ping = 14,
    CspViolationReport = 15,
    Other = 16,
}
