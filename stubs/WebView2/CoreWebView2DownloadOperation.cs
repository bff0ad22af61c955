// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2DownloadOperation (the Edge WebView2 runtime
// exists only on Windows): writes the response body to ResultFilePath, reporting the bytes received
// and the state changes (InProgress, then Completed or Interrupted) as the runtime does.
#nullable disable
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2DownloadOperation
{
    private readonly HttpResponseMessage _response;
    private readonly CancellationTokenSource _cancel = new();

    internal CoreWebView2DownloadOperation(string uri, HttpResponseMessage response, string resultFilePath)
    {
        _response = response;
        Uri = uri;
        ResultFilePath = resultFilePath;
        TotalBytesToReceive = (ulong?)response.Content.Headers.ContentLength;
    }

    public string Uri { get; }
    public string ResultFilePath { get; internal set; }
    public ulong? TotalBytesToReceive { get; }
    public long BytesReceived { get; private set; }
    public CoreWebView2DownloadState State { get; private set; }
    public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }

    public event EventHandler<object> BytesReceivedChanged;
    public event EventHandler<object> StateChanged;

    /// <summary>Stops the transfer; the download ends Interrupted (UserCanceled) and its file is removed.</summary>
    public void Cancel()
    {
        if (State == CoreWebView2DownloadState.InProgress) _cancel.Cancel();
    }

    internal async Task RunAsync()
    {
        CoreWebView2DownloadInterruptReason reason = CoreWebView2DownloadInterruptReason.None;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ResultFilePath)));
            await using Stream source = await _response.Content.ReadAsStreamAsync(_cancel.Token);
            await using FileStream target = File.Create(ResultFilePath);
            byte[] buffer = new byte[81920];
            for (int read; (read = await source.ReadAsync(buffer, _cancel.Token)) > 0;)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), _cancel.Token);
                BytesReceived += read;
                BytesReceivedChanged?.Invoke(this, null);
            }
        }
        catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
        {
            reason = CoreWebView2DownloadInterruptReason.UserCanceled;
        }
        catch (Exception e) when (e is HttpRequestException or HttpIOException or OperationCanceledException)
        {
            // Every network error is reported as NetworkFailed here, while the runtime can report
            // finer reasons such as NetworkTimeout, NetworkDisconnected or ServerFailed.
            reason = CoreWebView2DownloadInterruptReason.NetworkFailed;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Every file error is reported as FileFailed here, while the runtime can report finer
            // reasons such as FileAccessDenied or FileNoSpace.
            reason = CoreWebView2DownloadInterruptReason.FileFailed;
        }
        finally
        {
            _response.Dispose();
        }
        if (reason != CoreWebView2DownloadInterruptReason.None)
        {
            try { File.Delete(ResultFilePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        InterruptReason = reason;
        State = reason == CoreWebView2DownloadInterruptReason.None
            ? CoreWebView2DownloadState.Completed : CoreWebView2DownloadState.Interrupted;
        StateChanged?.Invoke(this, null);
    }
}
