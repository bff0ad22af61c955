// Stand-in for the Microsoft.Web.WebView2.Core event arguments, enums and small types the browser
// adapter uses (the Edge WebView2 runtime exists only on Windows). Names, namespaces and signatures
// follow the WebView2 SDK; like the SDK, this API carries no nullable annotations.
#nullable disable
namespace Microsoft.Web.WebView2.Core;

/// <summary>Thrown by the runtime when it is not installed; the stand-in is always there.</summary>
public class WebView2RuntimeNotFoundException : Exception
{
}

/// <summary>Options the runtime would start with; the stand-in has none to apply.</summary>
public class CoreWebView2EnvironmentOptions
{
}

/// <summary>Handed out only by events that never fire here, so completing it releases nothing.</summary>
public class CoreWebView2Deferral
{
    internal CoreWebView2Deferral() { }
    public void Complete() { }
}

public class CoreWebView2Profile
{
    internal CoreWebView2Profile() { }

    public string DefaultDownloadFolderPath { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status)
        => (IsSuccess, WebErrorStatus) = (ok, status);

    public bool IsSuccess { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public class CoreWebView2SourceChangedEventArgs : EventArgs
{
    internal CoreWebView2SourceChangedEventArgs() { }
}

public class CoreWebView2ContentLoadingEventArgs : EventArgs
{
    internal CoreWebView2ContentLoadingEventArgs(bool isErrorPage) => IsErrorPage = isErrorPage;
    public bool IsErrorPage { get; }
}

public class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation)
        => (DownloadOperation, ResultFilePath) = (operation, operation.ResultFilePath);

    public CoreWebView2DownloadOperation DownloadOperation { get; }
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
    public string ResultFilePath { get; set; }
}

public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
{
    internal CoreWebView2LaunchingExternalUriSchemeEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

// The arguments below belong to events that never fire in the stand-in: it runs no page script,
// opens no windows, requests no permissions and intercepts no sub-resources.

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    private CoreWebView2NewWindowRequestedEventArgs() { }
    public CoreWebView2 NewWindow { get; set; }
    public bool Handled { get; set; }
    public CoreWebView2Deferral GetDeferral() => new();
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private CoreWebView2WebMessageReceivedEventArgs() { }
    public string Source { get; }
    public string WebMessageAsJson { get; }
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    private CoreWebView2PermissionRequestedEventArgs() { }
    public CoreWebView2PermissionKind PermissionKind { get; }
    public CoreWebView2PermissionState State { get; set; }
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    private CoreWebView2WebResourceRequestedEventArgs() { }
    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceResponse Response { get; set; }
}

public class CoreWebView2WebResourceRequest
{
    private CoreWebView2WebResourceRequest() { }
    public string Uri { get; set; }
}

public class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse() { }
}

public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs
{
    internal CoreWebView2BrowserProcessExitedEventArgs() { }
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
    UserCanceled = 26,
}

public enum CoreWebView2WebErrorStatus
{
    Unknown = 0,
    CertificateIsInvalid = 5,
    Timeout = 7,
    ErrorHttpInvalidServerResponse = 8,
    ConnectionAborted = 9,
    ConnectionReset = 10,
    CannotConnect = 12,
    HostNameNotResolved = 13,
    OperationCanceled = 14,
    RedirectFailed = 15,
    UnexpectedError = 16,
}

public enum CoreWebView2PermissionKind
{
    UnknownPermission = 0,
    Microphone = 1,
    Camera = 2,
    Geolocation = 3,
    ClipboardRead = 6,
    MultipleAutomaticDownloads = 7,
    FileReadWrite = 8,
    WindowManagement = 12,
}

public enum CoreWebView2PermissionState
{
    Default = 0,
    Deny = 2,
}

public enum CoreWebView2WebResourceContext
{
    All = 0,
}
