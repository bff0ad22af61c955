using System.Security.Cryptography;
using PellaRo.Core;
using TaltaTia.Desktop.Services;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Tests;

/// <summary>The PellaRo page as the app builds it, on the WebView2 stand-in, with pages from <see cref="PellaRoSite"/>.</summary>
public class BrowserPageTests(PellaRoSite site) : IClassFixture<PellaRoSite>
{
    internal static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 400 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    /// <summary>Points the browser settings at the test site and opens the PellaRo page on its home tab.</summary>
    internal static async Task<BrowserViewModel> OpenAsync(MainViewModel vm, PellaRoSite site)
    {
        vm.Services.Settings.BrowserHomeUrl = site.Root + "home";
        vm.Services.Settings.BrowserSearchTemplate = site.Root + "search?q=";
        vm.Go(vm.Browser);
        await Until(() => vm.Browser.SelectedTab?.Title == "Home");
        return vm.Browser;
    }

    private Task WithPage(Func<MainViewModel, BrowserViewModel, BrowserTabViewModel, Task> test) => AppHarness.Ui(async () =>
    {
        using var h = new AppHarness();
        var vm = h.Main();
        var page = await OpenAsync(vm, site);
        await test(vm, page, page.SelectedTab!);
        await vm.DisposeAsync();
    });

    [Fact]
    public Task A_new_tab_opens_home_in_the_profile_from_settings() => AppHarness.Ui(async () =>
    {
        using var h = new AppHarness();
        var stale = Directory.CreateDirectory(Path.Combine(h.DataDir, "PellaRo", "Private", "left-behind")).FullName;
        var vm = h.Main();
        Assert.False(Directory.Exists(stale));
        vm.Services.Settings.BrowserProfile = "My games";
        var page = await OpenAsync(vm, site);
        var first = Assert.Single(page.Tabs);
        Assert.Equal((site.Root + "home", "Home"), (page.Address, first.Title));
        Assert.NotNull(page.Content);
        Assert.True(Directory.Exists(Path.Combine(h.DataDir, "PellaRo", "Profiles", "My_games")));

        await page.NewTabCommand.ExecuteAsync(null);
        Assert.Same(page.Tabs[1], page.SelectedTab);
        page.Address = site.Root + "two";
        page.GoCommand.Execute(null);
        await Until(() => page.Tabs[1].Title == "Two");
        page.SelectedTab = first;
        Assert.Equal(site.Root + "home", page.Address);

        page.AskAiCommand.Execute(null);
        Assert.Same(vm.Ai, vm.CurrentPage);
        await vm.DisposeAsync();
        Assert.Null(page.Session);
        Assert.Null(page.Content);
    });

    [Fact]
    public Task A_typed_word_searches_and_the_history_walks_back_and_forward() => WithPage(async (_, page, tab) =>
    {
        page.Address = "pella ro";
        page.GoCommand.Execute(null);
        await Until(() => tab.Title == "Search: pella ro");
        Assert.Equal(site.Root + "search?q=pella%20ro", page.Address);
        page.BackCommand.Execute(null);
        await Until(() => tab.Title == "Home");
        page.ForwardCommand.Execute(null);
        await Until(() => tab.Title == "Search: pella ro");
        page.HomeCommand.Execute(null);
        await Until(() => tab.Title == "Home");
        Assert.Equal(site.Root + "home", page.Address);
    });

    [Fact]
    public Task A_mailto_link_raises_a_notice_that_can_be_dismissed() => WithPage((_, page, tab) =>
    {
        page.Address = "mailto:someone@example.com";
        page.GoCommand.Execute(null);
        Assert.Equal("This link wants to open another app (mailto:). Opening other apps from PellaRo isn't enabled yet.", page.Notice);
        Assert.Equal(site.Root + "home", tab.Url);
        page.DismissNoticeCommand.Execute(null);
        Assert.Null(page.Notice);
        return Task.CompletedTask;
    });

    [Fact]
    public async Task A_download_shows_in_the_panel_with_its_warning_and_hash()
    {
        // The session downloads into ~/Downloads: point home at a temporary folder meanwhile.
        var home = Environment.GetEnvironmentVariable("HOME");
        var folder = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("HOME", folder);
        try
        {
            await WithPage(async (_, page, _) =>
            {
                page.Address = site.Root + "setup.exe";
                page.GoCommand.Execute(null);
                await Until(() => page.Downloads.FirstOrDefault()?.State == "completed");
                var item = Assert.Single(page.Downloads);
                Assert.Equal(Path.Combine(folder, "Downloads", "setup.exe"), item.Path);
                Assert.Equal("SHA-256 " + Convert.ToHexStringLower(SHA256.HashData(PellaRoSite.Setup))[..16] + "…", item.Sha256);
                Assert.True(item.IsRisky && page.ShowDownloads);
                Assert.StartsWith("setup.exe: this kind of file can run programs.", page.Notice);
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public Task Closing_the_last_tab_opens_a_new_home_tab() => WithPage(async (_, page, tab) =>
    {
        await tab.CloseCommand.ExecuteAsync(null);
        var fresh = Assert.Single(page.Tabs);
        Assert.NotSame(tab, fresh);
        Assert.Same(fresh, page.SelectedTab);
        await Until(() => fresh.Title == "Home");
    });

    [Fact]
    public Task An_engine_that_cant_run_here_says_why() => AppHarness.Ui(async () =>
    {
        using var h = new AppHarness();
        var s = h.Services();
        var engine = new UnsupportedBrowserEngine("Servo");
        var page = new BrowserViewModel(new AppServices
        {
            Settings = s.Settings, Api = s.Api, BrowserStorage = s.BrowserStorage, Installs = s.Installs,
            StorePages = s.StorePages, BrowserEngine = engine,
        });
        await page.ActivateAsync();
        Assert.Equal(engine.CheckRuntime().Detail, page.RuntimeMessage);
        Assert.False(page.IsReady || page.IsStarting);
        Assert.Empty(page.Tabs);
    });
}
