/*
 * Tests the main window shell: section order, navigation with Go, the priority order of the bell's
 * notices, the Home status cards checked against a live TestServer, and whether every navigation
 * page's view resolves through ViewLocator inside MainWindow.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using TaltaTia.Desktop;
using TaltaTia.Desktop.ViewModels;
using TaltaTia.Desktop.Views;

namespace TaltaTia.Tests;

public class ShellTests
{
    [Fact]
    public Task Navigation_and_the_bell_follow_the_shell() => AppHarness.Ui(async () =>
    {
        using var h = new AppHarness();
        var vm = h.Main();
        Assert.Same(vm.Home, vm.CurrentPage);
        Assert.Equal(["GAMING", "INTEGRATED APPLICATIONS", "DEVELOPMENT", "ACCOUNT"], vm.Sections.Select(s => s.Title));
        // One navigation entry per section shows a header, matching the four section titles.
        Assert.Equal(4, vm.Nav.Count(n => n.ShowHeader));

        vm.Go(vm.Store);
        Assert.Equal("Store", vm.CurrentTitle);
        // A page set directly on CurrentPage must not stop Go from showing the Store again.
        vm.CurrentPage = vm.Home;          // a page shown over the section, as a game page is
        vm.Go(vm.Store);
        Assert.Same(vm.Store, vm.CurrentPage);

        // The bell: a ready launcher update, then a friend notice, then a game notice.
        vm.Updates.GameNotice = "Updating 1 game in the background.";
        vm.Friends.NoticeText = "1 friend request";
        // With all three notices set, the ready launcher update wins both the bell text and the
        // page that OpenNotices opens.
        vm.Updates.ReadyVersion = "9.0.0";
        Assert.Equal("TaltaTia 9.0.0 is ready: restart to update.", vm.BellText);
        vm.OpenNoticesCommand.Execute(null);
        Assert.Same(vm.Settings, vm.CurrentPage);
        vm.Updates.ReadyVersion = null;
        // Without an update, the friend notice comes first and the game notice is appended after a
        // period.
        Assert.Equal("1 friend request. Updating 1 game in the background.", vm.BellText);
        vm.OpenNoticesCommand.Execute(null);
        Assert.Same(vm.Friends, vm.CurrentPage);
        vm.Friends.NoticeText = null;
        vm.OpenNoticesCommand.Execute(null);
        Assert.Same(vm.Downloads, vm.CurrentPage);
        // Opening the downloads notice clears HasNotice here, even though GameNotice was never
        // reset.
        Assert.False(vm.HasNotice);
        await vm.DisposeAsync();
    });

    [Fact]
    public async Task Home_status_cards_follow_the_services()
    {
        // The server starts before the harness so that its loopback BaseUrl becomes the app's API
        // address.
        var server = await TestServer.StartAsync();
        using var h = new AppHarness(server.BaseUrl);
        await AppHarness.Ui(async () =>
        {
            var services = h.Services();
            var home = h.Main(services).Home;
            await home.RefreshCommand.ExecuteAsync(null);
            Assert.True(home.IsApiOnline);
            Assert.False(home.IsAiOnline);     // nothing listens at the AI address
            Assert.Contains(services.Ai!.Info.Endpoint.ToString(), home.AiStatus);
            // Engine readiness is compared against whatever CheckRuntime reports, so this check
            // holds whether or not a browser runtime is installed.
            Assert.Equal(services.BrowserEngine.CheckRuntime().IsAvailable, home.IsEngineReady);

            // Disposing the server mid-test turns the next refresh into the offline case.
            await server.DisposeAsync();
            await home.RefreshCommand.ExecuteAsync(null);
            Assert.False(home.IsApiOnline);
            Assert.StartsWith("Can't reach", home.ApiStatus);
        });
    }

    [Fact]
    public Task Every_page_shows_its_view_in_the_main_window() => AppHarness.Ui(async () =>
    {
        using var h = new AppHarness();
        var vm = h.Main();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var host = window.FindControl<ContentControl>("PageHost")!;
        foreach (var nav in vm.Nav)
        {
            vm.Go(nav.Page);
            // Running the dispatcher's queued jobs lets the page host build its child view before
            // it is inspected.
            Dispatcher.UIThread.RunJobs();
            var expected = ViewLocator.ViewTypeFor(nav.Page.GetType());
            Assert.NotNull(expected);
            Assert.IsType(expected, host.Presenter?.Child);
        }
        // The game detail page is not in Nav, so its view mapping is checked separately.
        Assert.NotNull(ViewLocator.ViewTypeFor(typeof(GameDetailViewModel)));
        window.Close();
        await vm.DisposeAsync();
    });
}
