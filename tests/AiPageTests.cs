using System.Text.Json.Nodes;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TaltaTia.AiServer;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Tests;

/// <summary>The AI model server stand-in on a free loopback port; it keeps the last prompt it was sent.</summary>
public sealed class AiStandInSite : IAsyncLifetime
{
    private WebApplication? _app;

    public string Url { get; private set; } = "";

    /// <summary>The content of the last message of the last chat request.</summary>
    public string LastPrompt { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = AiStandIn.Build(["--Logging:LogLevel:Default=Warning"]);
        _app.Use(async (c, next) =>
        {
            c.Request.EnableBuffering();
            if (c.Request.Path == "/api/chat" && await JsonNode.ParseAsync(c.Request.Body) is JsonObject body)
                LastPrompt = body["messages"]!.AsArray().Last()!["content"]!.GetValue<string>();
            c.Request.Body.Position = 0;
            await next();
        });
        _app.Urls.Add("http://127.0.0.1:0");
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

/// <summary>The TaltaTia AI page as the app builds it, against the AI stand-in.</summary>
public class AiPageTests(AiStandInSite ai, PellaRoSite site) : IClassFixture<AiStandInSite>, IClassFixture<PellaRoSite>
{
    private Task WithPage(Func<MainViewModel, AiViewModel, Task> test) => AppHarness.Ui(async () =>
    {
        using var h = new AppHarness(aiUrl: ai.Url);
        var vm = h.Main();
        await test(vm, vm.Ai);
        await vm.DisposeAsync();
    });

    private static async Task AskAsync(AiViewModel page, string question)
    {
        page.Input = question;
        await page.SendCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
    }

    [Fact]
    public async Task Health_shows_the_services_an_unreachable_server_and_a_refused_endpoint()
    {
        await using var api = await TestServer.StartAsync();
        async Task<AiViewModel> Check(AppHarness h)
        {
            AiViewModel page = null!;
            await AppHarness.Ui(async () => { page = h.Main().Ai; await page.ActivateAsync(); });
            h.Dispose();
            return page;
        }

        var online = await Check(new AppHarness(api.BaseUrl, ai.Url));
        Assert.True(online.IsOnline && online.ApiOnline && online.BrowserEngineOk);
        Assert.Equal(("STANDBY", $"Connected to TaltatiaLLM (0.0.0-standin) · {AiStandIn.Model}"), (online.State, online.Status));
        Assert.EndsWith("Health OK · 0.0.0-standin", online.Activity[0]);

        var offline = await Check(new AppHarness());
        Assert.False(offline.IsOnline || offline.ApiOnline);
        Assert.Equal("OFFLINE", offline.State);
        Assert.StartsWith("TaltatiaLLM isn't running at http://localhost:", offline.Status);

        var refused = await Check(new AppHarness(aiUrl: "http://example.com:11435"));
        Assert.Equal("AI endpoint http://example.com:11435/ is not on this PC. Enable remote AI endpoints in Settings to use it.", refused.Status);
        await AppHarness.Ui(() => AskAsync(refused, "hello"));
        Assert.Empty(refused.Messages);
    }

    [Fact]
    public Task A_question_streams_its_answer_into_the_reply_bubble() => WithPage(async (_, page) =>
    {
        var pieces = 0;
        page.Messages.CollectionChanged += (_, e) =>
        {
            if (e.NewItems?[0] is ChatItemViewModel { IsUser: false } reply) reply.PropertyChanged += (_, _) => pieces++;
        };
        await AskAsync(page, "How do I install a game?");
        Assert.Equal("", page.Input);
        Assert.Equal(["You", "TaltaTia AI"], page.Messages.Select(m => m.Who));
        Assert.Equal("You asked: \"How do I install a game?\". This stand-in has no model, so it can only say what it received: "
            + "2 message(s), 24 character(s) in your last one and 24 across all of yours.", page.Messages[1].Text);
        Assert.True(pieces > 10);
        Assert.Equal("STANDBY", page.State);
        Assert.Contains(page.Activity, a => a.EndsWith("Request → " + AiStandIn.Model));
    });

    [Fact]
    public Task Stop_ends_the_reply_and_marks_it_stopped() => WithPage(async (_, page) =>
    {
        page.Input = "Tell me everything";
        var asking = page.SendCommand.ExecuteAsync(null);
        await BrowserPageTests.Until(() => page.Messages.Count == 2 && page.Messages[1].Text.Length > 0);
        page.StopCommand.Execute(null);
        await asking;
        Dispatcher.UIThread.RunJobs();
        Assert.EndsWith(" [stopped]", page.Messages[1].Text);
        Assert.DoesNotContain("across all of yours", page.Messages[1].Text);
        Assert.False(page.IsBusy);
        Assert.EndsWith("Stopped by user", page.Activity[0]);
    });

    [Fact]
    public Task New_chat_clears_the_bubbles_and_the_history() => WithPage(async (_, page) =>
    {
        await AskAsync(page, "first");
        page.NewChatCommand.Execute(null);
        Assert.False(page.HasMessages);
        await AskAsync(page, "second");
        Assert.Contains("2 message(s)", page.Messages[1].Text);
    });

    [Fact]
    public Task Homes_quick_ask_is_answered_on_the_ai_page() => WithPage(async (vm, page) =>
    {
        await vm.Home.AskCommand.ExecuteAsync("Which games are free?");
        Dispatcher.UIThread.RunJobs();
        Assert.Same(page, vm.CurrentPage);
        Assert.StartsWith("You asked: \"Which games are free?\"", page.Messages[1].Text);
    });

    [Fact]
    public Task Page_sharing_needs_an_open_tab_and_consent() => WithPage(async (vm, page) =>
    {
        await page.SummarizePageCommand.ExecuteAsync(null);
        Assert.Equal("Open a page in PellaRo first.", page.Status);
        await BrowserPageTests.OpenAsync(vm, site);
        await page.SummarizePageCommand.ExecuteAsync(null);
        Assert.Equal("Switch on \"Let TaltaTia AI read the page when I ask\" to share this page.", page.Status);
        Assert.Empty(page.Messages);
    });

    [Fact]
    public Task A_page_summary_sends_the_pages_title_address_and_text() => WithPage(async (vm, page) =>
    {
        await BrowserPageTests.OpenAsync(vm, site);
        page.AllowPageContext = true;
        await page.SummarizePageCommand.ExecuteAsync(null);
        Assert.Equal("Summarize this page: Home", page.Messages[0].Text);
        Assert.StartsWith($"Summarize this web page for me.\nTitle: Home\nAddress: {site.Root}home\n---\n", ai.LastPrompt);
        Assert.Contains("Welcome to Home", ai.LastPrompt);
        Assert.Contains(page.Activity, a => a.EndsWith("User shared page text from " + site.Root + "home"));
        await page.ExplainSelectionCommand.ExecuteAsync(null);
        Assert.Equal("Select some text on the page first.", page.Status);
    });
}
