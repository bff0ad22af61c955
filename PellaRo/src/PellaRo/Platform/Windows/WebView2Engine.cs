/*
 * The Windows browser engine: the Edge WebView2 runtime. The runtime check reads the installed
 * runtime's version; a session runs on one WebView2 environment whose user-data folder is the
 * profile's data folder.
 */
using Microsoft.Web.WebView2.Core;
using PellaRo.Core;
using PellaRo.Core.Profiles;

namespace PellaRo.Platform.Windows;

/// <summary>The <see cref="IBrowserEngine"/> over the Edge WebView2 runtime.</summary>
public sealed class WebView2Engine : IBrowserEngine
{
    public string Name => "WebView2";

    /// <summary>Available with the runtime's version; Missing when no runtime is installed,
    /// Unsupported when its loader can't run here, Error when the check itself fails.</summary>
    public BrowserRuntimeStatus CheckRuntime()
    {
        try
        {
            string? version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            return string.IsNullOrEmpty(version)
                ? new(BrowserRuntimeState.Missing, Name, null, "The WebView2 Runtime isn't installed.")
                : new(BrowserRuntimeState.Available, Name, version, "");
        }
        catch (WebView2RuntimeNotFoundException e)
        {
            return new(BrowserRuntimeState.Missing, Name, null, e.Message);
        }
        catch (DllNotFoundException e)
        {
            return new(BrowserRuntimeState.Unsupported, Name, null, $"PellaRo's browser engine can't run on this system: {e.Message}");
        }
        catch (Exception e)
        {
            return new(BrowserRuntimeState.Error, Name, null, e.Message);
        }
    }

    public async Task<IBrowserSession> CreateSessionAsync(
        BrowserProfile profile,
        BrowserSessionOptions options,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Directory.CreateDirectory(profile.DataFolder);
        CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, profile.DataFolder, null);
        return new WebView2Session(env, profile, options);
    }
}
