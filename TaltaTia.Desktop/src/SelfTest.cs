/*
 * The --self-test launch: drives the real window and view model through every section the way a
 * click on the navigation rail does, saves a PNG of each page into the given folder, and ends the
 * app with exit code 0 when every page showed its own view, 1 otherwise.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Desktop;

public static class SelfTest
{
    /// <summary>True when the arguments hold <c>--self-test &lt;dir&gt;</c>; dir is where the pictures go.</summary>
    public static bool Requested(string[]? args, out string? dir)
    {
        var i = Array.IndexOf(args ?? [], "--self-test");
        dir = i >= 0 && i + 1 < args!.Length ? args[i + 1] : null;
        return dir is not null;
    }

    public static async Task RunAsync(IClassicDesktopStyleApplicationLifetime desktop, MainViewModel vm, string dir)
    {
        var failures = 0;
        try
        {
            var window = desktop.MainWindow!;
            var opened = new TaskCompletionSource();
            window.Opened += (_, _) => opened.TrySetResult();
            await opened.Task;
            Directory.CreateDirectory(dir);
            var navList = window.FindControl<ListBox>("NavList")!;
            var host = window.FindControl<ContentControl>("PageHost")!;
            for (var i = 0; i < vm.Nav.Count; i++)
            {
                var nav = vm.Nav[i];
                // What a click does: the list selects the row and the tap handler calls Go.
                navList.SelectedItem = nav;
                vm.Go(nav.Page);
                // Give the page's activation a moment, then lay out and draw.
                await Task.Delay(1500);
                await Dispatcher.UIThread.InvokeAsync(window.UpdateLayout, DispatcherPriority.Background);

                var view = host.Presenter?.Child;
                var ok = ReferenceEquals(vm.CurrentPage, nav.Page) && view is not null
                         && view.GetType() == ViewLocator.ViewTypeFor(nav.Page.GetType())
                         && ReferenceEquals(view.DataContext, nav.Page);
                var file = Path.Combine(dir, $"{i:00}-{nav.Title.Replace(' ', '-')}.png");
                var size = new PixelSize((int)window.Bounds.Width, (int)window.Bounds.Height);
                using (var bitmap = new RenderTargetBitmap(size))
                {
                    bitmap.Render(window);
                    bitmap.Save(file);
                }
                if (!ok) failures++;
                Console.WriteLine($"{(ok ? "ok  " : "FAIL")} {nav.Title}: {view?.GetType().Name ?? "nothing"} -> {file}");
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Self-test failed: " + ex);
            failures++;
        }
        desktop.Shutdown(failures == 0 ? 0 : 1);
    }
}
