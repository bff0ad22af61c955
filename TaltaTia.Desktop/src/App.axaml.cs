/*
 * Builds the main window for desktop launches. It picks a service stack, using the test factory
 * when one is set and the default otherwise, and wraps it in one MainViewModel. That view model is
 * disposed on shutdown and can trigger a restart for updates. When the window opens, it records a
 * successful start with the updater, ignoring file-access errors. A requested self-test drives the
 * same window and view model.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TaltaTia.Desktop.Services;
using TaltaTia.Desktop.ViewModels;
using TaltaTia.Desktop.Views;

namespace TaltaTia.Desktop;

public partial class App : Application
{
    /// <summary>Injected by the test harness to supply a scripted service stack.</summary>
    public static Func<AppServices>? ServicesFactory { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The factory property is invoked here, so a harness must assign it before framework
            // initialization completes.
            var services = (ServicesFactory ?? AppServices.CreateDefault)();
            var vm = new MainViewModel(services);
            desktop.MainWindow = new MainWindow { DataContext = vm };
            desktop.ShutdownRequested += async (_, _) => await vm.DisposeAsync();
            vm.Updates.ShutdownForRestart = () => desktop.Shutdown();

            desktop.MainWindow.Opened += (_, _) =>
            {
                // Success marker at its earliest point: the window is final.
                // Failure markers are written by the updater, not by a daemon
                // that a faulty launch never got to.
                try { vm.Services.Updater?.MarkStarted(); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }

                // Scripted harness runs and self-test launches skip background work, so only a
                // plain user launch starts it.
                if (ServicesFactory is null && !SelfTest.Requested(desktop.Args, out _))
                    vm.StartBackgroundWork();
            };

            // The self-test is an ordinary launch with the normal services,
            // so rendering and navigation are exercised through the same
            // surface as a click.
            if (SelfTest.Requested(desktop.Args, out var dir))
                SelfTest.RunAsync(desktop, vm, dir!);
        }

        base.OnFrameworkInitializationCompleted();
    }
}
