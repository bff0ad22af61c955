/*
 * The app's entry point: Avalonia's desktop lifetime with the command-line arguments, on a
 * single-threaded apartment as WinForms and WebView2 want.
 */
using Avalonia;

namespace TaltaTia.Desktop;

public static class Program
{
    [STAThread]
    public static int Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
