/*
 * Developer builds only: notes in the developer trace when a view is shown while the launcher
 * talks to a server named by TALTATIA_API_URL rather than the saved settings, so a developer
 * reading the trace knows which server the page's data came from.
 */
using Avalonia.Controls;

namespace TaltaTia.Desktop.Views;

public static class NetOverride
{
    public static void AttachIfDev(Control view)
    {
#if DEBUG
        if (Environment.GetEnvironmentVariable("TALTATIA_API_URL") is { Length: > 0 } api)
            view.AttachedToVisualTree += (_, _) => DevLogger.Trace($"[{view.GetType().Name}] API override {api}");
#endif
    }
}
