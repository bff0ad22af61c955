/*
 * Opens http and https links in the default browser through shell execute, and returns false for
 * any other scheme or when the OS cannot start a handler.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace TaltaTia.Desktop.Services;

/// <summary>
/// Hands a web link to the OS default browser. Only http and https links are opened.
/// </summary>
public static class SystemBrowser
{
    public static bool Open(Uri url)
    {
        // Uri.Scheme is lowercase, so mixed-case schemes still match.
        if (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp)
        {
            return false;
        }

        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
